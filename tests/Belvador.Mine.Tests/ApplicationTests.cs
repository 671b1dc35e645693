/*
 * Checks a sensor's configuration values and dirty flags, the byte layout of the dirty profile
 * sections sent down to the gateway, and how a reading's raw bytes become named data. The frame
 * test drives a real MineServer through the GatewaySide helpers. It registers sensors, forces
 * their profile sections dirty, and asserts fixed byte offsets in the frames returned for an empty
 * Data packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelvadorApi;
using Xunit;
using static Belvador.Mine.Tests.GatewaySide;

namespace Belvador.Mine.Tests
{
    public class ApplicationTests
    {
        [Fact]
        public void NewSensor_TakesItsApplicationsDefaults_AndTheLongerConstructorLeavesNoSectionDirty()
        {
            Sensor sensor = new Sensor(1001, eSensorApplication.Temperature, "1.0.0.0", "GEN1");

            // The values checked here, apart from ReportInterval, match what
            // SensorApplication.GetDefaults returns.
            Assert.Equal(120, sensor.ReportInterval);
            Assert.Equal(2, sensor.TransmitIntervalLink);
            Assert.Equal(2, sensor.RetryCount);
            Assert.Equal(1, sensor.MeasurementsPerTransmission);
            Assert.Equal(4294967295L, sensor.MaximumThreshold);
            Assert.Equal(1, sensor.EventDetectionCount);

            // The test expects the longer constructor's arguments to land as asserted below, and
            // to leave every section clean even where they differ from the defaults.
            Sensor configured = new Sensor(1002, eSensorApplication.Pulse_Counter_1_Input, "1.0.0.0", "GEN1", 10, 30, 12, 3);

            Assert.Equal(10, configured.ReportInterval);
            Assert.Equal(10, configured.ActiveStateInterval);
            Assert.Equal(130, configured.TransmitIntervalLink);
            Assert.Equal(10, configured.RetryCount);
            Assert.Equal(3, configured.Recovery);
            Assert.False(configured.GeneralConfigDirty || configured.GeneralConfig2Dirty || configured.ProfileConfigDirty || configured.ProfileConfig2Dirty);
        }

        [Fact]
        public void SensorUpdates_ClampAndMarkTheirSectionOnlyOnAChange()
        {
            Sensor sensor = new Sensor(1001, eSensorApplication.Temperature, "1.0.0.0", "GEN1");

            // The first two calls are expected to leave GeneralConfigDirty clear; 1000 is then
            // clamped to 720 and marks the section.
            sensor.UpdateReportInterval(120);
            sensor.UpdateLinkInterval(150);
            Assert.False(sensor.GeneralConfigDirty);
            sensor.UpdateReportInterval(1000);
            Assert.Equal(720, sensor.ReportInterval);
            Assert.True(sensor.GeneralConfigDirty);

            // The flag is cleared by hand so that the next assertion proves the link update marks
            // it again by itself.
            sensor.GeneralConfigDirty = false;
            sensor.UpdateLinkInterval(0);
            Assert.Equal(101, sensor.TransmitIntervalLink);
            Assert.True(sensor.GeneralConfigDirty);

            // Values equal to the defaults of 2 change nothing; -3 and 50 are clamped to 0 and 10
            // and mark GeneralConfig2Dirty.
            sensor.UpdateRetryCount(2);
            sensor.UpdateRecoveryCount(2);
            Assert.False(sensor.GeneralConfig2Dirty);
            sensor.UpdateRetryCount(-3);
            sensor.UpdateRecoveryCount(50);
            Assert.Equal(0, sensor.RetryCount);
            Assert.Equal(10, sensor.Recovery);
            Assert.True(sensor.GeneralConfig2Dirty);

            sensor.ForceConfiguration(eConfigSection.Profile_2);
            Assert.False(sensor.ProfileConfigDirty);
            Assert.True(sensor.ProfileConfig2Dirty);
        }

        [Fact]
        public void DirtyProfileSections_GoDownInTheMeasurementOrTheCounterLayout()
        {
            MineServer server = Server();
            Register(server, 100);
            Sensor measurement = new Sensor(1001, eSensorApplication.Temperature, "1.0.0.0", "GEN1") { MeasurementsPerTransmission = 3, Hysteresis = 5, MinimumThreshold = -40, MaximumThreshold = 85, Calibration1 = 7 };
            Sensor counter = new Sensor(1002, eSensorApplication.Pulse_Counter_1_Input, "1.0.0.0", "GEN1") { EventDetectionType = 1, EventDetectionPeriod = 30, RearmTime = 60, BiStable = 1 };
            foreach (Sensor sensor in new[] { measurement, counter })
            {
                server.RegisterSensor(100, sensor);
                sensor.ForceConfiguration(eConfigSection.Profile_1);
                sensor.ForceConfiguration(eConfigSection.Profile_2);
            }

            // The frames indexed below are each sensor's Profile_1 frame followed by its Profile_2
            // frame, with the Temperature sensor first, so frames 0 and 1 are the measurement
            // sensor's and 2 and 3 the counter's.
            List<byte[]> frames = Frames(server.ProcessBytes(Packet(100, eGatewayMessageType.Data, 0)));

            // Byte 8 holds the section number: 28 on each sensor's first profile frame and 29 on
            // its second.
            Assert.Equal(new byte[] { 28, 28, 29, 29 }, new[] { frames[0][8], frames[2][8], frames[1][8], frames[3][8] });
            // Measurement Profile_1 has the profile type at [9], measurements per transmission at
            // [10], and hysteresis, minimum and maximum as four-byte little-endian integers at 13,
            // 17 and 21; its Profile_2 carries Calibration1 at 9.
            Assert.Equal((byte)eApplicationProfileType.Measurement, frames[0][9]);
            Assert.Equal(3, frames[0][10]);
            Assert.Equal(5, BitConverter.ToInt32(frames[0], 13));
            Assert.Equal(-40, BitConverter.ToInt32(frames[0], 17));
            Assert.Equal(85, BitConverter.ToInt32(frames[0], 21));
            Assert.Equal(7, BitConverter.ToInt32(frames[1], 9));

            // Counter Profile_1 has the profile type at [9] and the detection type at [10], the
            // period and rearm time as two-byte values at 11 and 15, bistable at [17], and 0xFF
            // from 18 to 24; the counter's Profile_2 is 0xFF from 9 to 24.
            Assert.Equal((byte)eApplicationProfileType.Counter, frames[2][9]);
            Assert.Equal(1, frames[2][10]);
            Assert.Equal(30, BitConverter.ToUInt16(frames[2], 11));
            Assert.Equal(60, BitConverter.ToUInt16(frames[2], 15));
            Assert.Equal(1, frames[2][17]);
            Assert.All(frames[2][18..25], b => Assert.Equal(0xFF, b));
            Assert.All(frames[3][9..25], b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void SensorMessageData_ReadsKnownApplications_AndGivesAnUnknownProfileItsRawBytes()
        {
            // Traced through CreateApplicationBase: the bytes 0x9C, 0xFF read little-endian as
            // 0xFF9C, and because Temperature is a measurement the value is sign-extended from 16
            // bits to -100.
            Datum temperature = new SensorMessage(1001, (int)eSensorApplication.Temperature, DateTime.UtcNow, 0, -70, 3.0, new byte[] { 0x9C, 0xFF }).Data.Single();
            // Pulse_Counter_1_Input contains "Counter", so the same kind of bytes stay unsigned:
            // 0xFFFF comes out as 65535 in a ulong.
            Datum pulses = new SensorMessage(1001, (int)eSensorApplication.Pulse_Counter_1_Input, DateTime.UtcNow, 0, -70, 3.0, new byte[] { 0xFF, 0xFF }).Data.Single();
            // 9999 is no eSensorApplication, so CreateApplicationBase returns null, and the test
            // expects a datum named Unknown that holds the raw bytes.
            Datum unknown = new SensorMessage(1001, 9999, DateTime.UtcNow, 0, -70, 3.0, new byte[] { 1, 2 }).Data.Single();

            Assert.Equal("Temperature", temperature.Name);
            Assert.Equal(-100L, temperature.Value);
            Assert.Equal("Pulse_Counter_1_Input", pulses.Name);
            Assert.Equal(65535UL, pulses.Value);
            Assert.Equal("Unknown", unknown.Name);
            Assert.Equal(new byte[] { 1, 2 }, unknown.Value);
        }
    }
}
