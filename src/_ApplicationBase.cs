using System;
using System.Collections.Generic;
using Belvador.Mine;

namespace BelvadorApi
{
    /// <summary>
    /// The profile layout of a sensor's profile configuration sections.
    /// </summary>
    public enum eApplicationProfileType
    {
        Measurement = 1,
        Counter = 2
    }

    public class Datum
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        public Datum(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// A sensor application: its defaults, its profile and the data of one reading.
    /// </summary>
    public abstract class _ApplicationBase
    {
        // Applications whose names carry one of these words count or detect events.
        private static readonly string[] CounterWords = { "Counter", "Number", "Detection", "Contact", "Button", "Open_Closed", "Motion", "Occupancy", "Presence" };

        public List<Datum> Data { get; protected set; }

        /// <summary>
        /// The type whose static GetDefaults gives the application's default configuration.
        /// </summary>
        public static Type GetType(int application)
        {
            return typeof(SensorApplication);
        }

        public static eApplicationProfileType ProfileType(ushort application)
        {
            string name = ((eSensorApplication)application).ToString();
            foreach (string word in CounterWords)
            {
                if (name.Contains(word))
                    return eApplicationProfileType.Counter;
            }
            return eApplicationProfileType.Measurement;
        }

        /// <summary>
        /// The application of a reading, or null where profileID is no sensor application. The
        /// reading's bytes are a little-endian integer, signed for a measurement.
        /// </summary>
        public static _ApplicationBase CreateApplicationBase(int state, byte[] rawData, int profileID)
        {
            if (!Enum.IsDefined(typeof(eSensorApplication), profileID))
                return null;

            ulong value = 0;
            int length = Math.Min(rawData.Length, 8);
            for (int i = length - 1; i >= 0; i--)
                value = (value << 8) | rawData[i];

            string name = ((eSensorApplication)profileID).ToString();
            if (ProfileType((ushort)profileID) == eApplicationProfileType.Counter)
                return new SensorApplication(name, value);

            int unusedBits = 64 - 8 * length;
            return new SensorApplication(name, (long)(value << unusedBits) >> unusedBits);
        }
    }

    /// <summary>
    /// The one application class that serves every eSensorApplication.
    /// </summary>
    public class SensorApplication : _ApplicationBase
    {
        public SensorApplication(string name, object value)
        {
            Data = new List<Datum> { new Datum(name, value) };
        }

        public static Dictionary<string, object> GetDefaults(Version firmwareVersion, string platform)
        {
            return new Dictionary<string, object>
            {
                { "DefaultTransmitIntervalLink", 2 },
                { "DefaultRetryCount", 2 },
                { "DefaultRecovery", 2 },
                { "DefaultMeasurementsPerTransmission", 1 },
                { "DefaultHysteresis", 0L },
                { "DefaultMinimumThreshold", 0L },
                { "DefaultMaximumThreshold", 4294967295L },
                { "DefaultCalibration1", 0L },
                { "DefaultCalibration2", 0L },
                { "DefaultCalibration3", 0L },
                { "DefaultCalibration4", 0L },
                { "DefaultEventDetectionType", 0 },
                { "DefaultEventDetectionPeriod", 0 },
                { "DefaultEventDetectionCount", 1 },
                { "DefaultRearmTime", 0 },
                { "DefaultBiStable", 0 },
            };
        }
    }
}
