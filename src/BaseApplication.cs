using System;
using System.Collections.Generic;
using System.Reflection;
using Belvador.Mine;

namespace BaseApplication
{
    /// <summary>
    /// The state of a gateway that the server keeps and sends down; Belvador.Mine.Gateway adds its
    /// behaviour.
    /// </summary>
    public class Gateway
    {
        public uint GatewayID { get; set; }
        public uint SensorID { get; set; }
        public eGatewayType GatewayType { get; set; }
        public string GatewayFirmwareVersion { get; set; }
        public string RadioFirmwareVersion { get; set; }
        public string ExternalIdentifier { get; set; }

        public string ServerHostAddress { get; set; }
        public int Port { get; set; }
        public string GatewayIP { get; set; }
        public string GatewaySubnet { get; set; }
        public string DefaultRouterIP { get; set; }
        public string GatewayDNS { get; set; }
        public string SecondaryDNS { get; set; }
        public string CellAPNName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        // Intervals in minutes
        public double ReportInterval { get; set; }
        public double PollInterval { get; set; }
        public double NetworkListInterval { get; set; }
        public double GPSReportInterval { get; set; }

        public bool ObserveAware { get; set; }
        public bool DisableNetworkOnServerError { get; set; }
        public int AutoConfigTime { get; set; }
        public int AutoConfigCommandTime { get; set; }
        public int SingleQueueExpiration { get; set; }

        public bool IsDirty { get; set; }
        public bool HasUrgentTraffic { get; set; }
        public bool SendResetNetworkRequest { get; set; }
        public int LastSequence { get; set; }
        public bool PendingActionControlCommand { get; set; }
        public List<byte[]> ActionControlCommands { get; set; }

        public byte[] PreSharedKey { get; set; }
        public byte[] EncryptionKey { get; set; }
        public byte[] EncryptionIV { get; set; }
        public DateTime DecryptFailureDate { get; set; }
    }

    /// <summary>
    /// The state of a sensor that the server keeps and sends down; Belvador.Mine.Sensor adds its
    /// behaviour.
    /// </summary>
    public class Sensor
    {
        public uint SensorID { get; set; }
        public eSensorApplication BelvadorApplication { get; set; }
        public string FirmwareVersion { get; set; }
        public string GenerationType { get; set; }

        // General configuration; intervals in minutes
        public double ReportInterval { get; set; }
        public double ActiveStateInterval { get; set; }
        public int TransmitIntervalLink { get; set; }
        public int RetryCount { get; set; }
        public int Recovery { get; set; }

        // Measurement profile
        public int MeasurementsPerTransmission { get; set; }
        /// <summary>
        /// These are longs here, but ApplicationTests reads them back from the profile frame as
        /// four-byte little-endian integers; the default maximum 4294967295 is the largest unsigned
        /// 32-bit value.
        /// </summary>
        public long Hysteresis { get; set; }
        public long MinimumThreshold { get; set; }
        public long MaximumThreshold { get; set; }
        public long Calibration1 { get; set; }
        public long Calibration2 { get; set; }
        public long Calibration3 { get; set; }
        public long Calibration4 { get; set; }

        // Counter profile
        public int EventDetectionType { get; set; }
        public int EventDetectionPeriod { get; set; }
        public int EventDetectionCount { get; set; }
        public int RearmTime { get; set; }
        public int BiStable { get; set; }

        /// <summary>
        /// ApplicationTests ties the report and link intervals to GeneralConfigDirty and the retry
        /// and recovery counts to GeneralConfig2Dirty, and ForceConfiguration sets only the flag of
        /// the section it names.
        /// </summary>
        public bool GeneralConfigDirty { get; set; }
        public bool GeneralConfig2Dirty { get; set; }
        public bool ProfileConfigDirty { get; set; }
        public bool ProfileConfig2Dirty { get; set; }

        public bool PendingActionControlCommand { get; set; }
        public bool ActionControlCommandIsUrgent { get; set; }
        /// <summary>
        /// Starts as an empty list, so queued commands can be added and counted without a null
        /// check.
        /// </summary>
        public List<byte[]> ActionControlCommands { get; set; } = new List<byte[]>();
    }

    public enum eFirmwareGeneration
    {
        Fourth = 4
    }

    public static class Extensions
    {
        /// <summary>
        /// Reads a dotted version; an empty or unreadable one gives 0.0.0.0.
        /// </summary>
        public static Version ToVersion(this string version)
        {
            Version result;
            return Version.TryParse(version, out result) ? result : new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Calls the type's public static method of that name and returns its result.
        /// </summary>
        public static object CallStaticMethod(this Type type, string name, params object[] args)
        {
            // GetMethod gives null when no public static method has that name, which makes Invoke
            // throw NullReferenceException, and it throws AmbiguousMatchException for overloads;
            // an exception thrown inside the called method comes back wrapped in
            // TargetInvocationException. For example,
            // typeof(SensorApplication).CallStaticMethod("GetDefaults", version, platform) returns
            // the defaults dictionary typed as object.
            return type.GetMethod(name, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }
    }
}
