/*
 * Models one sensor's configuration and converts it to and from fixed-layout byte packets, with
 * helpers that turn reported voltage and signal strength into percentages. A Sensor starts from
 * defaults looked up by application type and firmware version. The Update methods clamp new values
 * and set a dirty flag for the configuration section they touch. ConfigSection builds the 22-byte
 * set packet for a section, ReadConfigCommand builds the 6-byte request for one, and FillConfig
 * writes a received section back into the properties. The remaining types carry event data, decode
 * sensor messages on demand and declare lookup, persistence and processing interfaces.
 */
using System;
using System.Collections.Generic;
using BaseApplication;
using BelvadorApi;
using BelvadorAPN;

namespace Belvador.Mine
{
    public class Sensor : BaseApplication.Sensor
    {

        /// <summary>
        /// Created lazily as a 32-byte zero array. Assigning null does not stick: the next read
        /// replaces it with a fresh zero array.
        /// </summary>
        public byte[] SensorPrint
        {
            get
            {
                if (_SensorPrint == null)
                    _SensorPrint = new byte[32];
                return _SensorPrint;
            }
            set { _SensorPrint = value; }
        }

        #region Constructors

        /// <summary>
        /// Every setting except the two intervals comes from the application type's static
        /// GetDefaults for this firmware version and platform. new Version throws if the firmware
        /// string does not parse. The casts unbox, so each entry must be boxed as exactly int or
        /// long as read here, and a missing key throws KeyNotFoundException.
        /// </summary>
        public Sensor(uint sensorID, eSensorApplication belvadorApplication, string firmwareVersion, string platform = "GEN1")
        {
            _SensorPrint = null;

            base.SensorID = sensorID;
            base.BelvadorApplication = belvadorApplication;
            base.FirmwareVersion = firmwareVersion;
            base.GenerationType = platform;

            var classType = _ApplicationBase.GetType((int)base.BelvadorApplication);
            var values = (Dictionary<string, object>)classType.CallStaticMethod("GetDefaults", new Version(FirmwareVersion), platform);

            // Fixed starting values in minutes, not taken from the defaults table.
            ReportInterval = 120;
            ActiveStateInterval = 120;

            TransmitIntervalLink = (int)values["DefaultTransmitIntervalLink"];
            RetryCount = (int)values["DefaultRetryCount"];
            Recovery = (int)values["DefaultRecovery"];
            MeasurementsPerTransmission = (int)values["DefaultMeasurementsPerTransmission"];
            Hysteresis = (long)values["DefaultHysteresis"];
            MinimumThreshold = (long)values["DefaultMinimumThreshold"];
            MaximumThreshold = (long)values["DefaultMaximumThreshold"];
            Calibration1 = (long)values["DefaultCalibration1"];
            Calibration2 = (long)values["DefaultCalibration2"];
            Calibration3 = (long)values["DefaultCalibration3"];
            Calibration4 = (long)values["DefaultCalibration4"];
            EventDetectionType = (int)values["DefaultEventDetectionType"];
            EventDetectionPeriod = (int)values["DefaultEventDetectionPeriod"];
            EventDetectionCount = (int)values["DefaultEventDetectionCount"];
            RearmTime = (int)values["DefaultRearmTime"];
            BiStable = (int)values["DefaultBiStable"];

           
        }

        /// <summary>
        /// Runs the defaults constructor first, then applies the given values through the clamping
        /// Update methods. The dirty flags are then cleared, so building a sensor does not by
        /// itself mark General 1 or General 2 as needing to be sent.
        /// </summary>
        public Sensor(uint sensorID, eSensorApplication belvadorApplication, string firmwareVersion, string platform = "GEN1", double reportInterval = 120, int linkInterval = 120, int retryCount = 2, int recoveryCount = 2)
            : this(sensorID, belvadorApplication, firmwareVersion, platform)
        {
            UpdateReportInterval(reportInterval);
            UpdateLinkInterval(linkInterval);
            GeneralConfigDirty = false;

            UpdateRetryCount(retryCount);
            UpdateRecoveryCount(recoveryCount);
            GeneralConfig2Dirty = false;
        }

        #endregion

        #region Fill

        /// <summary>
        /// Routes a received section payload to its parser. A section value outside the four cases
        /// is ignored and changes nothing.
        /// </summary>
        internal void FillConfig(eConfigSection section, byte[] configData)
        {
            switch (section)
            {
                case eConfigSection.General_1:
                    FillGeneralConfig1(configData);// General 1
                    break;
                case eConfigSection.General_2:
                    FillGeneralConfig2(configData);// General 2
                    break;
                case eConfigSection.Profile_1:
                    FillProfileConfig1(configData);// Profile 1
                    break;
                case eConfigSection.Profile_2:// Profile 2
                    FillProfileConfig2(configData);
                    break;
            }
        }

        #region Fields

        private byte[] _SensorPrint;

        #endregion

        private void FillGeneralConfig1(byte[] configData)
        {
            // Seconds in the received payload are turned back into minutes, fractions kept, so a
            // sub-minute interval does not read back as 0 minutes.
            ActiveStateInterval = BitConverter.ToUInt16(configData, 10) / 60.0;
            ReportInterval = BitConverter.ToUInt16(configData, 12) / 60.0;
            TransmitIntervalLink = Convert.ToInt32(configData[14]);
        }

        /// <summary>
        /// Only bytes 2 and 3 are read. Each is a single unsigned byte, so the counts come back as
        /// 0 to 255.
        /// </summary>
        private void FillGeneralConfig2(byte[] configData)
        {
            RetryCount = Convert.ToInt32(configData[2]);
            Recovery = Convert.ToInt32(configData[3]);
        }

        /// <summary>
        /// Byte 0 decides the layout. Only the Measurement profile takes the first branch, and
        /// every other value is read as counter fields. Thresholds are read as signed 32-bit values
        /// and hysteresis as unsigned.
        /// </summary>
        private void FillProfileConfig1(byte[] configData)
        {
            if (Convert.ToUInt16(configData[0]) == Convert.ToUInt16(eApplicationProfileType.Measurement))
            {
                MeasurementsPerTransmission = Convert.ToUInt16(configData[1]);
                Hysteresis = BitConverter.ToUInt32(configData, 4);
                MinimumThreshold = BitConverter.ToInt32(configData, 8);
                MaximumThreshold = BitConverter.ToInt32(configData, 12);
            }
            else
            {
                EventDetectionType = Convert.ToUInt16(configData[1]);
                EventDetectionPeriod = BitConverter.ToUInt16(configData, 2);
                EventDetectionCount = BitConverter.ToUInt16(configData, 4);
                RearmTime = BitConverter.ToUInt16(configData, 6);
                BiStable = Convert.ToUInt16(configData[8]);
            }

        }

        /// <summary>
        /// Reads four signed 32-bit calibration values at offsets 0, 4, 8 and 12. Each BitConverter
        /// read needs the payload to be at least 16 bytes long.
        /// </summary>
        private void FillProfileConfig2(byte[] configData)
        {
            Calibration1 = BitConverter.ToInt32(configData, 0);
            Calibration2 = BitConverter.ToInt32(configData, 4);
            Calibration3 = BitConverter.ToInt32(configData, 8);
            Calibration4 = BitConverter.ToInt32(configData, 12);
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Request layout: byte 0 message type, bytes 1 to 4 SensorID in the machine's byte order
        /// from BitConverter, byte 5 section.
        /// </summary>
        internal byte[] ReadConfigCommand(eConfigSection section)
        {
            byte[] data = new byte[6];
            data[0] = (byte)eMessageType.ConfigurationGetSensorCommand;
            Array.Copy(BitConverter.GetBytes(SensorID), 0, data, 1, sizeof(uint));
            data[5] = (byte)section;
            return data;
        }

        /// <summary>
        /// Returns null for a section outside the four handled cases, so callers must check for
        /// null before sending.
        /// </summary>
        internal byte[] ConfigSection(eConfigSection section)
        {
            switch (section)
            {
                case eConfigSection.General_1:
                    return GeneralConfig1();// General 1
                case eConfigSection.General_2:
                    return GeneralConfig2();// General 2
                case eConfigSection.Profile_1:
                    return ProfileConfig1();// Profile 1
                case eConfigSection.Profile_2:// Profile 2
                    return ProfileConfig2();
            }
            return null;
        }

        /// <summary>
        /// Intervals are held in minutes and sent as whole seconds. Convert.ToUInt16 rounds, so a
        /// 0.017-minute interval becomes 1 second and 720 minutes becomes 43200, which still fits
        /// in 16 bits. Convert.ToByte throws if TransmitIntervalLink exceeds 255.
        /// </summary>
        private byte[] GeneralConfig1()
        {
            byte[] data = new byte[22];
            data[0] = (byte)eMessageType.ConfigurationSetSensorCommand;
            Array.Copy(BitConverter.GetBytes(SensorID), 0, data, 1, 4);
            data[5] = (byte)eConfigSection.General_1;

            // The packet carries fixed values: parent ID all ones, lockout 50, and the constants
            // 126, 1 and 1 at offsets 19–21.
            Array.Copy(BitConverter.GetBytes(uint.MaxValue), 0, data, 6, 4);
            Array.Copy(BitConverter.GetBytes((UInt16)BelvadorApplication), 0, data, 10, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(50)), 0, data, 12, 2);

            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(ActiveStateInterval * 60)), 0, data, 14, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(ReportInterval * 60)), 0, data, 16, 2);
            data[18] = Convert.ToByte(TransmitIntervalLink);
            data[19] = Convert.ToByte(126);
            data[20] = Convert.ToByte(1);
            data[21] = Convert.ToByte(1);

            return data;
        }

        /// <summary>
        /// Bytes 6 and 7 carry the counts. The rest is filled from fixed constants: six bytes from
        /// each of two eight-byte longs, then two bytes from a four-byte int.
        /// </summary>
        private byte[] GeneralConfig2()
        {
            byte[] data = new byte[22];
            data[0] = (byte)eMessageType.ConfigurationSetSensorCommand;
            Array.Copy(BitConverter.GetBytes(SensorID), 0, data, 1, 4);
            data[5] = (byte)eConfigSection.General_2;

            data[6] = Convert.ToByte(RetryCount);
            data[7] = Convert.ToByte(Recovery);
            // BitConverter.GetBytes on this literal yields eight bytes, and only the first six are
            // copied into the packet.
            Array.Copy(BitConverter.GetBytes(281474976710655), 0, data, 8, 6);
            Array.Copy(BitConverter.GetBytes(281474976710655), 0, data, 14, 6);
            Array.Copy(BitConverter.GetBytes(65535), 0, data, 20, 2);


            return data;
        }

        /// <summary>
        /// The layout follows the application's profile type, not the stored fields. If the type is
        /// neither Measurement nor Counter, only the six-byte header is set and the rest stays
        /// zero.
        /// </summary>
        private byte[] ProfileConfig1()
        {
            byte[] data = new byte[22];
            data[0] = (byte)eMessageType.ConfigurationSetSensorCommand;
            Array.Copy(BitConverter.GetBytes(SensorID), 0, data, 1, 4);
            data[5] = (byte)eConfigSection.Profile_1;

            if (_ApplicationBase.ProfileType((ushort)BelvadorApplication) == eApplicationProfileType.Measurement)
            {
                data[6] = Convert.ToByte(eApplicationProfileType.Measurement);
                data[7] = Convert.ToByte(MeasurementsPerTransmission);
                // GetBytes(0) gives four zero bytes, and only two are copied to pad offsets 8 and
                // 9.
                Array.Copy(BitConverter.GetBytes(0), 0, data, 8, 2);

                // Hysteresis and the thresholds are longs, so GetBytes gives eight bytes and only
                // the first four are copied. Values outside 32 bits lose their upper bytes.
                Array.Copy(BitConverter.GetBytes(Hysteresis), 0, data, 10, 4);
                Array.Copy(BitConverter.GetBytes(MinimumThreshold), 0, data, 14, 4);
                Array.Copy(BitConverter.GetBytes(MaximumThreshold), 0, data, 18, 4);
            }
            else if (_ApplicationBase.ProfileType((ushort)BelvadorApplication) == eApplicationProfileType.Counter)
            {
                data[6] = Convert.ToByte(eApplicationProfileType.Counter);

                data[7] = Convert.ToByte(EventDetectionType);
                // These fields are ints, so each GetBytes gives four bytes and only the first two
                // are copied into each slot.
                Array.Copy(BitConverter.GetBytes(EventDetectionPeriod), 0, data, 8, 2);
                Array.Copy(BitConverter.GetBytes(EventDetectionCount), 0, data, 10, 2);
                Array.Copy(BitConverter.GetBytes(RearmTime), 0, data, 12, 2);
                data[14] = Convert.ToByte(BiStable);
                // Copies seven bytes of this literal's eight into offsets 15 to 21, filling the
                // packet to its end.
                Array.Copy(BitConverter.GetBytes(72057594037927935), 0, data, 15, 7);
            }
            return data;
        }

        /// <summary>
        /// Measurement profiles carry the four calibration values, truncated from long to four
        /// bytes each. Counter profiles fill offsets 6 to 21 with 0xFF bytes from ulong.MaxValue.
        /// Any other profile type leaves the body zero.
        /// </summary>
        private byte[] ProfileConfig2()
        {
            byte[] data = new byte[22];
            data[0] = (byte)eMessageType.ConfigurationSetSensorCommand;
            Array.Copy(BitConverter.GetBytes(SensorID), 0, data, 1, 4);
            data[5] = (byte)eConfigSection.Profile_2;


            if (_ApplicationBase.ProfileType((ushort)BelvadorApplication) == eApplicationProfileType.Measurement)
            {
                Array.Copy(BitConverter.GetBytes(Calibration1), 0, data, 6, 4);
                Array.Copy(BitConverter.GetBytes(Calibration2), 0, data, 10, 4);
                Array.Copy(BitConverter.GetBytes(Calibration3), 0, data, 14, 4);
                Array.Copy(BitConverter.GetBytes(Calibration4), 0, data, 18, 4);
            }
            else if (_ApplicationBase.ProfileType((ushort)BelvadorApplication) == eApplicationProfileType.Counter)
            {
                Array.Copy(BitConverter.GetBytes(ulong.MaxValue), 0, data, 6, 8);
                Array.Copy(BitConverter.GetBytes(ulong.MaxValue), 0, data, 14, 8);
            }
            return data;
        }

        /// <summary>
        /// Forces the configuration to be sent to the gateway
        /// </summary>
        public void ForceConfiguration(eConfigSection section)
        {
            switch (section)
            {
                case eConfigSection.General_1:
                    GeneralConfigDirty = true;// General 1
                    break;
                case eConfigSection.General_2:
                    GeneralConfig2Dirty = true;// General 2
                    break;
                case eConfigSection.Profile_1:
                    ProfileConfigDirty = true;// Profile 1
                    break;
                case eConfigSection.Profile_2:// Profile 2
                    ProfileConfig2Dirty = true;
                    break;
            }
        }

        /// <summary>
        /// Update ActiveStateInverval and ReportInterval
        /// </summary>
        public void UpdateReportInterval(double reportInterval)
        {
            // Clamps to 0.017 to 720 minutes. The dirty check compares only ReportInterval, yet
            // ActiveStateInterval is overwritten as well.
            if (reportInterval < 0.017) reportInterval = 0.017;
            if (reportInterval > 720) reportInterval = 720;
            if (ReportInterval != reportInterval) GeneralConfigDirty = true;

            ReportInterval = reportInterval;
            ActiveStateInterval = reportInterval;
        }

        /// <summary>
        /// Update TransmitIntervalLink, permitted values are 1 - 720
        /// </summary>
        /// <param name="linkInterval">seconds</param>
        public void UpdateLinkInterval(int linkInterval)
        {
            // After clamping to 1 to 720 seconds, values under 60 are stored as seconds plus 100,
            // for example 30 becomes 130. From 60 upward they are converted to whole minutes with
            // Math.Round, which rounds halves to even: 150 gives 2.5 and becomes 2, while 90 gives
            // 1.5 and becomes 2.
            if (linkInterval < 1) linkInterval = 1;
            if (linkInterval > 720) linkInterval = 720;
            if (linkInterval < 60)
                linkInterval += 100;
            else
                linkInterval = Convert.ToInt32(Math.Round((double)linkInterval / 60, 0));

            // The comparison uses the encoded value, so two inputs that encode the same, such as
            // 90 and 150, do not set the flag.
            if (TransmitIntervalLink != linkInterval) GeneralConfigDirty = true;

            TransmitIntervalLink = linkInterval;
        }

        /// <summary>
        /// Permitted values are 0 - 10
        /// </summary>
        public void UpdateRetryCount(int retryCount)
        {
            if (retryCount < 0) retryCount = 0;
            if (retryCount > 10) retryCount = 10;
            // Only a real change marks General 2 dirty, so repeating the same value triggers no
            // resend.
            if (RetryCount != retryCount) GeneralConfig2Dirty = true;

            RetryCount = retryCount;
        }

        /// <summary>
        /// Permitted values are 0 - 10
        /// </summary>
        public void UpdateRecoveryCount(int recovery)
        {
            if (recovery < 0) recovery = 0;
            if (recovery > 10) recovery = 10;
            // Same clamp and change check as the retry count. Both values share the General 2
            // dirty flag.
            if (Recovery != recovery) GeneralConfig2Dirty = true;

            Recovery = recovery;
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Each battery type maps to six voltage breakpoints for 0, 10, 25, 50, 75 and 100 percent.
        /// A type not listed returns 100 without looking at the voltage.
        /// </summary>
        public static double BatteryPercentageHelper(eSensorBattery batteryType, double reportedVoltage)
        {
            switch (batteryType)
            {
                case eSensorBattery.Type_AA_Alkaline:
                    return BatteryPercentageHelper(2.7, 2.75, 2.8, 2.85, 2.9, 3.0, reportedVoltage);
                case eSensorBattery.Type_AA_Lithium:
                    return BatteryPercentageHelper(2.4, 2.55, 2.6, 2.8, 2.9, 3.0, reportedVoltage);
                case eSensorBattery.Type_AAA_Lithium:
                    return BatteryPercentageHelper(2.3, 2.7, 2.8, 3.0, 3.1, 3.25, reportedVoltage);
                case eSensorBattery.Type_D_WaterTight_Lithium:
                    return BatteryPercentageHelper(2.1, 2.2, 2.4, 2.7, 3.0, 3.3, reportedVoltage);
                case eSensorBattery.TADIRAN3:
                    return BatteryPercentageHelper(2.4, 2.55, 2.6, 2.8, 2.9, 3.0, reportedVoltage);
                case eSensorBattery.FANSO3:
                    return BatteryPercentageHelper(2.2, 2.23, 2.275, 2.35, 2.425, 2.5, reportedVoltage);
                case eSensorBattery.EEMB:
                    return BatteryPercentageHelper(2.2, 2.26, 2.35, 2.5, 2.65, 2.8, reportedVoltage);
                case eSensorBattery.Type_SAFT:
                    return BatteryPercentageHelper(2.2, 2.28, 2.4, 2.6, 2.8, 3, reportedVoltage);

                default:
                    return 100;

            }
        }

        /// <summary>
        /// Converts to millivolts, clears bit 15, then interpolates linearly within the band the
        /// voltage falls in. Example with the alkaline curve: 2.95 V becomes 2950 mV, unchanged by
        /// the mask, and falls between 2.9 and 3.0. That gives 75 + 250 × 0.05 = 87.5. Readings at
        /// or below the zero point give 0, and readings above the top point give 100.
        /// </summary>
        public static double BatteryPercentageHelper(double zero, double ten, double twentyFive, double fifty, double seventyFive, double oneHundred, double reportedVoltage)
        {
            try
            {
                // The mask keeps the low 15 bits, so 40000 mV becomes 7232 and reads as 7.232 V. A
                // voltage too large for Int32 makes Convert.ToInt32 throw, and the catch returns
                // 0.
                reportedVoltage = (Convert.ToInt32(reportedVoltage * 1000) & 0b0111_1111_1111_1111) / 1000.0;
                if (reportedVoltage <= zero)
                    return 0;
                else if (reportedVoltage > zero && reportedVoltage <= ten)
                    return LinearInterpolation(reportedVoltage, zero, 0, ten, 10.0);
                else if (reportedVoltage > ten && reportedVoltage <= twentyFive)
                    return LinearInterpolation(reportedVoltage, ten, 10.0, twentyFive, 25.0);
                else if (reportedVoltage > twentyFive && reportedVoltage <= fifty)
                    return LinearInterpolation(reportedVoltage, twentyFive, 25.0, fifty, 50.0);
                else if (reportedVoltage > fifty && reportedVoltage <= seventyFive)
                    return LinearInterpolation(reportedVoltage, fifty, 50.0, seventyFive, 75.0);
                else if (reportedVoltage > seventyFive && reportedVoltage <= oneHundred)
                    return LinearInterpolation(reportedVoltage, seventyFive, 75.0, oneHundred, 100.0);
                else
                    return 100;
            }
            catch
            {
                return 0;
            }


        }

        /// <summary>
        /// The straight line through (lowX, lowY) and (highX, highY), written as slope × x minus
        /// (slope × lowX − lowY), which equals lowY + slope × (x − lowX). Equal lowX and highX
        /// divide by zero and give an infinite or NaN slope rather than an exception.
        /// </summary>
        public static double LinearInterpolation(double x, double lowX, double lowY, double highX, double highY)
        {
            var slope = (highY - lowY) / (highX - lowX);
            var intercept = (slope * lowX) - lowY;
            return slope * x - intercept;
        }

        #endregion
    }

    public class HandleLogExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }
        public string Location { get; private set; }

        public HandleLogExceptionEventArgs(Exception exception, string location)
        {
            Exception = exception;
            Location = location;
        }
    }

    public class HandlePersistSensorEventArgs : EventArgs
    {
        public Sensor Sensor { get; private set; }

        public HandlePersistSensorEventArgs(Sensor sensor)
        {
            Sensor = sensor;
        }
    }

    public class HandlePersistGatewayEventArgs : EventArgs
    {
        public Gateway Gateway { get; private set; }

        public HandlePersistGatewayEventArgs(Gateway gateway)
        {
            Gateway = gateway;
        }
    }

    public class GatewayMessageEventArgs : EventArgs
    {
        public GatewayMessage GatewayMessage { get; private set; }

        public GatewayMessageEventArgs(GatewayMessage gatewayMessage)
        {
            GatewayMessage = gatewayMessage;
        }
    }

    public class SensorMessagesEventArgs : EventArgs
    {
        public List<SensorMessage> SensorMessages { get; private set; }
        public uint GatewayID { get; private set; }

        public SensorMessagesEventArgs(List<SensorMessage> sensorMessages, uint gatewayID)
        {
            SensorMessages = sensorMessages;
            GatewayID = gatewayID;
        }
    }

    public class UnknownGatewayEventArgs : EventArgs
    {
        public uint GatewayID { get; private set; }
        public eGatewayType GatewayType { get; private set; }

        public UnknownGatewayEventArgs(uint gatewayID, eGatewayType gatewayType)
        {
            GatewayID = gatewayID;
            GatewayType = gatewayType;
        }
    }

    public class UnknownSensorEventArgs : EventArgs
    {
        public uint SensorID { get; private set; }
        public eSensorApplication Application { get; private set; }

        /// <summary>
        /// When the application is null, Application keeps the enum's default value, the one
        /// numbered 0.
        /// </summary>
        public UnknownSensorEventArgs(uint sensorID, eSensorApplication? sensorApplication)
        {
            SensorID = sensorID;
            if (sensorApplication.HasValue)
            {
                Application = sensorApplication.Value;

            }
        }
    }

    public class SensorMessage
    {
        public SensorMessage() { }
        public SensorMessage(uint sensorID, int profileID, DateTime messageDate, int state, int signalStrength, double voltage, byte[] data)
        {
            SensorID = sensorID;
            ProfileID = profileID;
            MessageDate = messageDate;
            State = state;
            SignalStrength = signalStrength;
            Voltage = voltage;
            RawData = data;
        }

        public uint SensorID { get; set; }
        public int ProfileID { get; set; }
        public DateTime MessageDate { get; set; }
        public int State { get; set; }
        public int SignalStrength { get; set; }
        /// <summary>
        /// A strength of 0 is treated as no reading and returns 0. Integer math truncates: −70
        /// gives 10 × 4 / 3 = 13, plus 60, so 73. −90 gives 10 × 3 = 30. −50 reaches 100 and −40
        /// would give 113, so the result is clamped to 0 to 100.
        /// </summary>
        public int SignalStrengthPercent()
        {
            int ss = 0;

            if (SignalStrength != 0)
            {
                if (SignalStrength > -80)
                {
                    ss = (SignalStrength + 80) * 4 / 3 + 60;
                }
                else
                {
                    ss = (SignalStrength + 100) * 3;
                }

            }

            return ss > 100 ? 100 : ss < 0 ? 0 : ss;
        }

        public double Voltage { get; set; }
        public bool IsAuthenticated { get; set; }
        /// <summary>
        /// Private auto-property acting as backing storage for RawData. The public property passes
        /// values through unchanged.
        /// </summary>
        private byte[] _RawData { get; set; }
        public byte[] RawData
        {
            get
            {
                return _RawData;

            }
            set
            {
                _RawData = value;
            }
        }

        /// <summary>
        /// Decoded again on every read from State, RawData and ProfileID, so repeated reads build
        /// new lists. If no decoder is found, a single Datum named "Unknown" holding the raw bytes
        /// is returned.
        /// </summary>
        public List<Datum> Data
        {
            get
            {
                var applicationBase = _ApplicationBase.CreateApplicationBase(State, RawData, ProfileID);
                if (applicationBase != null)
                    return applicationBase.Data;
                return new List<Datum> { new Datum("Unknown", RawData) };
            }
        }
    }

    /// <summary>
    /// Lookups by ID for gateways and sensors, including finding a sensor's gateway, plus exception
    /// logging.
    /// </summary>
    public interface IDataAccess
    {
        Gateway FindGateway(uint gatewayID);
        Sensor FindSensor(uint sensorID);
        List<Sensor> FindSensorsByGateway(uint gatewayID);
        Gateway FindGatewayBySensorID(uint sensorID);

        void LogException(Exception ex, string location);
    }

    /// <summary>
    /// Loads and saves gateways and sensors. The save methods report their outcome as a bool.
    /// </summary>
    public interface IBelvadorMineServiceDataAccess
    {
        List<Gateway> LoadGateways();
        bool SaveGateway(Gateway gateway);

        List<Sensor> LoadSensors(long gatewayID);
        bool SaveSensor(Sensor sensor);

        void LogException(Exception ex, string location);
    }

    public interface IBelvadorMineServiceDataProcessing
    {
        void ProcessGatewayMessage(GatewayMessage gatewayMessage);
        void ProcessSensorMessages(List<SensorMessage> sensorMessageList, Gateway gateway);
    }

}
