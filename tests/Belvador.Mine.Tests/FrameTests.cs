/*
 * Drives a MineServer with packets built by the GatewaySide helpers, mostly through ProcessBytes
 * with no sockets, and checks both the events raised while a packet is read and the bytes of the
 * answer. Readings arrive as radio frames inside Data packets. Answers carry the down frames for
 * dirty configuration sections and queued commands, which the Frames helper splits out. The tests
 * cover CRC and credential checks, the 960-byte limit on down frames with its more-wait byte at
 * offset 15, replies that clear dirty sections or queued commands, sensor lists, fallback acks,
 * and one real TCP round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Crypto.Digests;
using Xunit;
using static Belvador.Mine.Tests.GatewaySide;

namespace Belvador.Mine.Tests
{
    public class FrameTests
    {
        /// <summary>
        /// A fixed UTC time lets MessageDate be compared exactly with the time written into the
        /// payload.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);

        /// <summary>
        /// Subscribes before sending and reads the list as soon as ProcessBytes returns, so it
        /// relies on SensorMessage being raised during that call; the packet's message count is the
        /// number of frames.
        /// </summary>
        private static List<SensorMessage> Readings(MineServer server, params byte[][] frames)
        {
            List<SensorMessage> messages = new List<SensorMessage>();
            server.SensorMessage += (sender, e) => messages.AddRange(e.SensorMessages);
            server.ProcessBytes(Packet(100, eGatewayMessageType.Data, frames.Length, Payload(Time, frames), more: true));
            return messages;
        }

        /// <summary>
        /// Builds a type-87 reading whose credential is the first four bytes of SHA3-256 taken over
        /// the sensor's 32-byte print and then the frame from byte 3 up to the credential.
        /// </summary>
        private static byte[] Authenticated(byte[] sensorPrint, uint sensorID, byte[] data)
        {
            byte[] frame = Reading(87, sensorID, 2, 0, -60, 3000, data, 0, 0, 0, 0);
            Sha3Digest sha = new Sha3Digest(256);
            sha.BlockUpdate(sensorPrint, 0, 32);
            // Starting at byte 3 and taking length minus 8 bytes ends just before the credential,
            // which together with the CRC fills the last five bytes. Because the credential lies
            // outside the hashed range, a frame built with a zero credential hashes the same as
            // the final frame.
            sha.BlockUpdate(frame, 3, frame.Length - 8);
            byte[] hash = new byte[32];
            sha.DoFinal(hash, 0);
            return Reading(87, sensorID, 2, 0, -60, 3000, data, hash[0], hash[1], hash[2], hash[3]);
        }

        [Fact]
        public void DataPacket_RaisesSensorMessageWithEachReading_AndGatewayMessage()
        {
            MineServer server = Server();
            Register(server, 100, eGatewayType.USB, 1001, 1002);
            List<GatewayMessage> gatewayMessages = new List<GatewayMessage>();
            uint gatewayOfReadings = 0;
            server.GatewayMessage += (sender, e) => gatewayMessages.Add(e.GatewayMessage);
            server.SensorMessage += (sender, e) => gatewayOfReadings = e.GatewayID;

            // Node description 2 is a measurement application, so 0xEA, 0x00 reads as 234, and
            // 0x0A, 0xFF reads as 0xFF0A, sign-extended to -246; 2950 millivolts become 2.95
            // volts.
            List<SensorMessage> messages = Readings(server,
                Reading(85, 1001, 2, 0, -70, 2950, new byte[] { 0xEA, 0x00 }),
                Reading(86, 1002, 2, 1, -90, 3010, new byte[] { 0x0A, 0xFF }));

            Assert.Equal(100u, gatewayOfReadings);
            Assert.Equal(2, messages.Count);
            SensorMessage first = messages[0];
            Assert.Equal(1001u, first.SensorID);
            Assert.Equal(2, first.ProfileID);
            Assert.Equal(0, first.State);
            Assert.Equal(-70, first.SignalStrength);
            Assert.Equal(2.95, first.Voltage, 6);
            Assert.Equal(Time, first.MessageDate);
            Assert.Equal(234L, first.Data.Single().Value);
            Assert.Equal(1002u, messages[1].SensorID);
            Assert.Equal(1, messages[1].State);
            Assert.Equal(-246L, messages[1].Data.Single().Value);

            // One GatewayMessage is expected per packet, carrying the packet's message count of 2.
            GatewayMessage gatewayMessage = Assert.Single(gatewayMessages);
            Assert.Equal(100, gatewayMessage.GatewayID);
            Assert.Equal(2, gatewayMessage.MessageCount);
            Assert.Equal(3300, gatewayMessage.Power);
        }

        [Fact]
        public void FrameWithBadCRC_IsSkippedAndLogged()
        {
            MineServer server = Server();
            Register(server, 100, eGatewayType.USB, 1001);
            List<string> logged = new List<string>();
            // This first listener throws. The test expects the exception to stay inside the
            // server, so the second listener still gets the CRC message and the readings on either
            // side of the bad frame are still delivered.
            server.LogException += (sender, e) => throw new InvalidOperationException("listener failed");
            server.LogException += (sender, e) => logged.Add(e.Exception.Message);
            byte[] bad = Reading(85, 1001, 2, 0, -70, 2950, new byte[] { 0x01, 0x00 });
            // XOR with 0xFF always changes the CRC byte, so the middle frame must fail its check.
            bad[bad.Length - 1] ^= 0xFF;

            List<SensorMessage> messages = Readings(server, Reading(85, 1001, 2, 0, -70, 2950, new byte[] { 0x05, 0x00 }), bad,
                Reading(85, 1001, 2, 0, -70, 2950, new byte[] { 0x06, 0x00 }));

            Assert.Equal(new[] { 5L, 6L }, messages.Select(m => (long)m.Data.Single().Value));
            Assert.StartsWith("CRC failed", Assert.Single(logged));
        }

        [Fact]
        public void ReadingWithNodeDescriptionAbove65000_TakesItsSensorsApplication()
        {
            MineServer server = Server();
            Register(server, 100);
            server.RegisterSensor(100, new Sensor(1003, eSensorApplication.Humidity, "1.0.0.0", "GEN1"));

            // Node description 65535 is expected to take the registered sensor's application,
            // Humidity; the same frame from unregistered sensor 1009 is expected to produce no
            // message at all.
            List<SensorMessage> messages = Readings(server,
                Reading(85, 1003, 65535, 0, -70, 2950, new byte[] { 0x10 }),
                Reading(85, 1009, 65535, 0, -70, 2950, new byte[] { 0x10 }));

            Assert.Equal((int)eSensorApplication.Humidity, Assert.Single(messages).ProfileID);
        }

        [Fact]
        public void AuthenticatedReading_IsTrustedOnlyWithTheSensorsCredential()
        {
            MineServer server = Server();
            Register(server, 100, eGatewayType.USB, 1001, 1002);
            byte[] sensorPrint = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            server.FindSensor(1001).SensorPrint = sensorPrint;
            server.FindSensor(1002).SensorPrint = sensorPrint;
            // Both sensors share one print, but this reading is hashed with 32 zero bytes, so its
            // credential does not match; it is still delivered, only with IsAuthenticated false.
            byte[] forged = Authenticated(new byte[32], 1002, new byte[] { 0x20, 0x00 });

            List<SensorMessage> messages = Readings(server, Authenticated(sensorPrint, 1001, new byte[] { 0x20, 0x00 }), forged);

            Assert.True(messages[0].IsAuthenticated);
            Assert.Equal(32L, messages[0].Data.Single().Value);
            Assert.False(messages[1].IsAuthenticated);
        }

        [Fact]
        public void LastDataPacket_SendsDirtySectionsAndQueuedCommandsDown()
        {
            MineServer server = Server();
            Gateway gateway = Register(server, 100, eGatewayType.USB, 1001, 1002);
            int persisted = 0;
            server.PersistGateway += (sender, e) => persisted++;
            server.FindSensor(1001).ForceConfiguration(eConfigSection.General_1);
            // Both commands are queued as urgent, yet only the first is expected to go down with
            // flag 2 and the second with flag 0.
            server.EnqueueCommand(1002, new byte[] { 0x40, 0xEA, 0x03, 0, 0, 1 }, isUrgent: true);
            server.EnqueueCommand(1002, new byte[] { 0x40, 0xEA, 0x03, 0, 0, 2 }, isUrgent: true);

            byte[] answer = server.ProcessBytes(Packet(100, eGatewayMessageType.Data, 0));

            // Byte 14 of an answer echoes the type of the packet being answered, as the firmware
            // test checks, and byte 15 is 0 because every frame fit.
            Assert.Equal(1, answer[14]);
            Assert.Equal(0, answer[15]);
            List<byte[]> frames = Frames(answer);
            // The three frames are the General_1 write for 1001 (type 0x20, with the section at
            // byte 8) and then the two commands. Each command is framed as 0xC5, a length of 7
            // (six command bytes plus one), the flag, and the command itself.
            Assert.Equal(3, frames.Count);
            Assert.Equal(0x20, frames[0][3]);
            Assert.Equal(1001u, BitConverter.ToUInt32(frames[0], 4));
            Assert.Equal((byte)eConfigSection.General_1, frames[0][8]);
            Assert.Equal(new byte[] { 0xC5, 7, 2, 0x40, 0xEA, 0x03, 0, 0, 1 }, frames[1][..9]);
            Assert.Equal(new byte[] { 0xC5, 7, 0, 0x40, 0xEA, 0x03, 0, 0, 2 }, frames[2][..9]);
            // Sending the urgent traffic is expected to clear HasUrgentTraffic and to raise
            // PersistGateway once.
            Assert.False(gateway.HasUrgentTraffic);
            Assert.Equal(1, persisted);

            // A Sensor_Configuration packet with count 2 is expected to skip the two frames
            // already taken and answer with the rest: here only the second command, whose last
            // byte sits at frame byte 8.
            answer = server.ProcessBytes(Packet(100, eGatewayMessageType.Sensor_Configuration, 2));
            Assert.Equal(2, Assert.Single(Frames(answer))[8]);

            server.ClearCommandQueue(1002);
            // After the queue is cleared only the General_1 frame is left, because no write ack
            // has cleared that section yet.
            Assert.Single(Frames(server.ProcessBytes(Packet(100, eGatewayMessageType.Data, 0))));
        }

        [Fact]
        public void DownFrames_StopAt960Bytes_AndSayMoreWait()
        {
            MineServer server = Server();
            Register(server, 100, eGatewayType.USB, 1001);
            // Each 60-byte command makes a 64-byte frame, so 15 frames fill 960 bytes and a 16th
            // would reach 1024.
            for (int i = 0; i < 16; i++)
            {
                byte[] command = new byte[60];
                command[0] = 0x40;
                command[5] = (byte)i;
                server.EnqueueCommand(1001, command, false);
            }

            byte[] answer = server.ProcessBytes(Packet(100, eGatewayMessageType.Data, 0));
            Assert.Equal(15, Frames(answer).Count);
            // Byte 15 is 1 because the 16th frame had to wait.
            Assert.Equal(1, answer[15]);

            // Count 15 skips the frames already sent and brings the 16th, whose index 15 was
            // written at command byte 5 and so sits at frame byte 8; with nothing left to send,
            // byte 15 drops to 0.
            answer = server.ProcessBytes(Packet(100, eGatewayMessageType.Sensor_Configuration, 15));
            Assert.Equal(15, Assert.Single(Frames(answer))[8]);
            Assert.Equal(0, answer[15]);
        }

        [Fact]
        public void GatewaysPendingActionCommand_SendsItsAutoConfigCommand_UntilAcknowledged()
        {
            MineServer server = Server();
            Gateway gateway = Register(server, 100);
            int persisted = 0;
            server.PersistGateway += (sender, e) => persisted++;
            gateway.PendingActionControlCommand = true;
            gateway.AutoConfigCommandTime = 300;

            byte[] frame = Assert.Single(Frames(server.ProcessBytes(Packet(100, eGatewayMessageType.Data, 0))));
            // 300 goes down little-endian as 0x2C, 0x01, after the gateway's ID 100 in four bytes
            // and the byte 4.
            Assert.Equal(new byte[] { 0x74, 100, 0, 0, 0, 4, 0x2C, 0x01 }, frame[3..11]);

            // An ActionControlAck (0x32) addressed to the gateway's own ID is expected to clear
            // its pending flag and persist the gateway once.
            server.ProcessBytes(Packet(100, eGatewayMessageType.Data, 1, Payload(Time, Frame(0x32, 100)), more: true));
            Assert.False(gateway.PendingActionControlCommand);
            Assert.Equal(1, persisted);
        }

        [Fact]
        public void ConfigurationReplies_ClearTheDirtySectionAndFillTheSensor()
        {
            MineServer server = Server();
            Register(server, 100, eGatewayType.USB, 1001);
            Sensor sensor = server.FindSensor(1001);
            List<Sensor> persisted = new List<Sensor>();
            server.PersistSensor += (sender, e) => persisted.Add(e.Sensor);
            sensor.ForceConfiguration(eConfigSection.Profile_1);
            sensor.ForceConfiguration(eConfigSection.Profile_2);
            // A reply's data starts at frame byte 9, so these offsets match the down layout
            // checked in ApplicationTests: profile type at [0], measurements per transmission at
            // [1], and hysteresis, minimum and maximum at 4, 8 and 12.
            byte[] profile = new byte[16];
            profile[0] = 1;
            profile[1] = 3;
            BitConverter.GetBytes(5).CopyTo(profile, 4);
            BitConverter.GetBytes(-100).CopyTo(profile, 8);
            BitConverter.GetBytes(500).CopyTo(profile, 12);
            byte[] general = new byte[15];
            // The test expects 30 at general offset 12 to come back as a ReportInterval of 0.5
            // minutes.
            BitConverter.GetBytes((ushort)30).CopyTo(general, 12);

            // The write ack clears only Profile_1 and leaves Profile_2 dirty; each of the three
            // frames raises PersistSensor for the same sensor.
            server.ProcessBytes(Packet(100, eGatewayMessageType.Data, 3, Payload(Time,
                Frame(0x30, 1001, (byte)eConfigSection.Profile_1),
                Frame(0x31, 1001, new byte[] { (byte)eConfigSection.Profile_1 }.Concat(profile).ToArray()),
                Frame(0x31, 1001, new byte[] { (byte)eConfigSection.General_1 }.Concat(general).ToArray())), more: true));

            Assert.False(sensor.ProfileConfigDirty);
            Assert.True(sensor.ProfileConfig2Dirty);
            Assert.Equal(3, sensor.MeasurementsPerTransmission);
            Assert.Equal(5, sensor.Hysteresis);
            Assert.Equal(-100, sensor.MinimumThreshold);
            Assert.Equal(500, sensor.MaximumThreshold);
            Assert.Equal(0.5, sensor.ReportInterval);
            Assert.Equal(new[] { sensor, sensor, sensor }, persisted);
        }

        [Fact]
        public void ActionAck_RemovesTheSentCommand_OrIsHandedOnWhenAsked()
        {
            MineServer server = Server();
            Register(server, 100, eGatewayType.USB, 1001);
            Sensor sensor = server.FindSensor(1001);
            server.EnqueueCommand(1001, new byte[] { 0x40, 0xE9, 0x03, 0, 0, 1 }, isUrgent: true);
            server.EnqueueCommand(1001, new byte[] { 0x40, 0xE9, 0x03, 0, 0, 2 }, isUrgent: true);
            List<long> responses = new List<long>();
            server.ActionCommandResponse += (sender, e) => responses.Add(e.SID);
            // The same packet is sent twice: first with ProcessActionCommandResponses off, then
            // with it on.
            byte[] ack = Packet(100, eGatewayMessageType.Data, 1, Payload(Time, Frame(0x32, 1001)), more: true);

            server.ProcessBytes(ack);

            // With responses off, the ack drops the front command (the one ending in 1) and clears
            // both the pending and the urgent flag, even though one command remains.
            Assert.Equal(2, Assert.Single(sensor.ActionControlCommands)[5]);
            Assert.False(sensor.PendingActionControlCommand);
            Assert.False(sensor.ActionControlCommandIsUrgent);
            Assert.Empty(responses);

            server.ProcessActionCommandResponses = true;
            // With responses on, the same ack instead raises ActionCommandResponse with the
            // sensor's ID and leaves the queue as it was.
            server.ProcessBytes(ack);
            Assert.Single(sensor.ActionControlCommands);
            Assert.Equal(new long[] { 1001 }, responses);
        }

        [Fact]
        public void ParentMessageAndStatus_SetFirmwareVersions_AndReportUnknownSensors()
        {
            MineServer server = Server();
            Gateway gateway = Register(server, 100, eGatewayType.USB, 1001);
            List<UnknownSensorEventArgs> unknown = new List<UnknownSensorEventArgs>();
            server.UnknownSensor += (sender, e) => unknown.Add(e);
            byte[] radio = { 100, 0, 0, 0, 9, 9, 9, 9, 3, 0, 4, 0, 5, 0, 6, 0 };

            // For sensor 1001 the frame names parent 100, and the four bytes 2, 1, 0, 7 that
            // follow are expected as version 2.1.0.7. The status frame reports unregistered sensor
            // 5005 with status 1 (UnknownSensor) and type 43, which the test expects as Humidity.
            server.ProcessBytes(Packet(100, eGatewayMessageType.Data, 3, Payload(Time,
                Frame(0x33, 1001, 100, 0, 0, 0, 2, 1, 0, 7),
                Frame(0x33, 100, radio),
                Frame(0x34, 5005, 1, 43, 0)), more: true));

            Assert.Equal("2.1.0.7", server.FindSensor(1001).FirmwareVersion);
            Assert.Equal("3.4.5.6", gateway.RadioFirmwareVersion);
            UnknownSensorEventArgs status = Assert.Single(unknown);
            Assert.Equal(5005u, status.SensorID);
            Assert.Equal(eSensorApplication.Humidity, status.Application);
        }

        [Fact]
        public void SensorList_IsAnsweredWithTheGatewaysSensorIDs_AfterTheFirstMessageCount()
        {
            MineServer server = Server();
            Register(server, 100, eGatewayType.USB, 1001, 1002, 1003);

            // Count 1 skips the first registered sensor, so the answer holds 2 at byte 16 and the
            // IDs 1002 and 1003 as four bytes each from byte 18, ending at 18 + 2 × 4 = 26.
            byte[] answer = server.ProcessBytes(Packet(100, eGatewayMessageType.Sensor_List, 1));

            Assert.Equal(2, BitConverter.ToUInt16(answer, 16));
            Assert.Equal(1002u, BitConverter.ToUInt32(answer, 18));
            Assert.Equal(1003u, BitConverter.ToUInt32(answer, 22));
            Assert.Equal(26, answer.Length);
        }

        [Theory]
        [InlineData("2.2.0.0", 1)]
        [InlineData("", 0)]
        public void SensorList_SaysMoreIDsWait_OnlyFromRadioFirmware22(string radioFirmware, int moreWait)
        {
            MineServer server = Server();
            Gateway gateway = Register(server, 100);
            gateway.RadioFirmwareVersion = radioFirmware;
            // 201 sensors are one more than the 200 IDs an answer is expected to carry.
            for (uint id = 1; id <= 201; id++)
                server.RegisterSensor(100, new Sensor(id, eSensorApplication.Temperature, "1.0.0.0", "GEN1"));

            byte[] answer = server.ProcessBytes(Packet(100, eGatewayMessageType.Sensor_List, 0));

            Assert.Equal(200, BitConverter.ToUInt16(answer, 16));
            Assert.Equal(moreWait, answer[15]);
        }

        [Theory]
        [InlineData(eGatewayMessageType.FirmwareInitiateRequest)]
        [InlineData(eGatewayMessageType.FirmwarePackage)]
        [InlineData(eGatewayMessageType.TracePacket)]
        public void FirmwareAndTracePackets_AreAnsweredWithAnEmptyAck(eGatewayMessageType type)
        {
            MineServer server = Server();
            Register(server, 100);

            // These types are expected to get an 18-byte answer, the same length as the zero ack
            // below, with the type echoed at byte 14.
            byte[] answer = server.ProcessBytes(Packet(100, type, 0));

            Assert.Equal(18, answer.Length);
            Assert.Equal((byte)type, answer[14]);
        }

        [Fact]
        public void UnknownMessageType_IsLoggedAndAnsweredWithAZeroAck()
        {
            MineServer server = Server();
            Register(server, 100);
            List<string> logged = new List<string>();
            server.LogException += (sender, e) => logged.Add(e.Exception.Message);

            // Type 13 is expected to be logged as unrecognized and answered with 0 at byte 14.
            byte[] answer = server.ProcessBytes(Packet(100, (eGatewayMessageType)13, 0));

            Assert.Equal(18, answer.Length);
            Assert.Equal(0, answer[14]);
            Assert.Equal("Unrecognized Command: 13", Assert.Single(logged));
        }

        [Fact]
        public void DataPacketOverTCP_IsReadAndAnswered()
        {
            int port = FreePort();
            MineServer server = new MineServer(eMineListenerProtocol.TCP, IPAddress.Loopback, port);
            Register(server, 100, eGatewayType.USB, 1001);
            List<SensorMessage> messages = new List<SensorMessage>();
            server.SensorMessage += (sender, e) => messages.AddRange(e.SensorMessages);
            server.StartServer();
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    NetworkStream stream = client.GetStream();
                    // A five-second read timeout makes a missing answer fail the test instead of
                    // hanging it.
                    stream.ReadTimeout = 5000;
                    stream.Write(Packet(100, eGatewayMessageType.Data, 1, Payload(Time, Reading(85, 1001, 2, 0, -70, 2950, new byte[] { 0x15, 0x01 }))));
                    byte[] answer = new byte[64];
                    // The whole 18-byte answer is expected from a single Read, with 1 at byte 14.
                    Assert.Equal(18, stream.Read(answer, 0, answer.Length));
                    Assert.Equal(1, answer[14]);
                }
            }
            finally
            {
                // StopServer runs in finally, so a failed assertion does not leave the listener
                // running.
                server.StopServer();
            }
            // 0x15, 0x01 reads as 0x0115, which is 277; the reading is checked only after the
            // server has stopped.
            Assert.Equal(277L, Assert.Single(messages).Data.Single().Value);
        }
    }
}
