/*
 * Extends the base gateway with constructors that fill in network, interval and key defaults,
 * setters that raise IsDirty when a configuration value changes, a lazily created list of raw
 * action-control commands, an eight-byte auto-config command builder and a voltage-to-percentage
 * battery estimate. The Update methods compare before assigning, so IsDirty goes true only on a
 * real change, and nothing here clears it. The battery overloads chain: the type-based one picks a
 * voltage curve, and the curve one interpolates linearly between its points.
 */
using System;
using System.Collections.Generic;

namespace Belvador.Mine
{
    public class Gateway : BaseApplication.Gateway
    {
        #region Constructors    

        public Gateway()
        {
            
        }
        
        public Gateway(uint gatewayID, eGatewayType gatewayType, string gatewayFirmwareVersion, string radioFirmwareVersion, string hostAddress, int port)        
        {
            this.GatewayID = gatewayID;
            this.GatewayType = gatewayType;
            this.GatewayFirmwareVersion = gatewayFirmwareVersion;
            this.RadioFirmwareVersion = radioFirmwareVersion;
            this.ServerHostAddress = hostAddress;
            this.Port = port;
            this.ReportInterval = 5;
            this.ObserveAware = true;
            this.HasUrgentTraffic = false;
            this.GatewayIP = "0.0.0.0";
            this.GatewaySubnet = "0.0.0.0";
            this.DefaultRouterIP = "0.0.0.0";
            this.GatewayDNS = "0.0.0.0";
            this.SecondaryDNS = "0.0.0.0";
            this.LastSequence = 0;
            this.SendResetNetworkRequest = false;
            this.ExternalIdentifier = "";
            this.NetworkListInterval = 720;
        }

        /// <summary>
        /// Repeats the six-argument defaults instead of chaining, so a changed default must be
        /// edited in all three non-chaining constructors; it also stores the pre-shared key, key
        /// and IV.
        /// </summary>
        public Gateway(uint gatewayID, eGatewayType gatewayType, string gatewayFirmwareVersion, string radioFirmwareVersion, string hostAddress, int port, byte[] preSharedEncryptionKey, byte[] encryptionKey, byte[] encryptionIV)
        {
            this.GatewayID = gatewayID;
            this.GatewayType = gatewayType;
            this.GatewayFirmwareVersion = gatewayFirmwareVersion;
            this.RadioFirmwareVersion = radioFirmwareVersion;
            this.ServerHostAddress = hostAddress;
            this.Port = port;
            this.ReportInterval = 5;
            this.ObserveAware = true;
            this.HasUrgentTraffic = false;
            this.GatewayIP = "0.0.0.0";
            this.GatewaySubnet = "0.0.0.0";
            this.DefaultRouterIP = "0.0.0.0";
            this.GatewayDNS = "0.0.0.0";
            this.SecondaryDNS = "0.0.0.0";
            this.LastSequence = 0;
            this.SendResetNetworkRequest = false;
            this.ExternalIdentifier = "";
            this.NetworkListInterval = 720;
            this.PreSharedKey = preSharedEncryptionKey;
            this.EncryptionKey = encryptionKey;
            this.EncryptionIV = encryptionIV;
        }

        /// <summary>
        /// Like the constructor above but without a pre-shared key, so PreSharedKey keeps its
        /// inherited default.
        /// </summary>
        public Gateway(uint gatewayID, eGatewayType gatewayType, string gatewayFirmwareVersion, string radioFirmwareVersion, string hostAddress, int port, byte[] encryptionKey, byte[] encryptionIV)
        {
            this.EncryptionKey = encryptionKey;
            this.EncryptionIV = encryptionIV;
            this.GatewayID = gatewayID;
            this.GatewayType = gatewayType;
            this.GatewayFirmwareVersion = gatewayFirmwareVersion;
            this.RadioFirmwareVersion = radioFirmwareVersion;
            this.ServerHostAddress = hostAddress;
            this.Port = port;
            this.ReportInterval = 5;
            this.ObserveAware = true;
            this.HasUrgentTraffic = false;
            this.GatewayIP = "0.0.0.0";
            this.GatewaySubnet = "0.0.0.0";
            this.DefaultRouterIP = "0.0.0.0";
            this.GatewayDNS = "0.0.0.0";
            this.SecondaryDNS = "0.0.0.0";
            this.LastSequence = 0;
            this.SendResetNetworkRequest = false;
            this.ExternalIdentifier = "";
            this.NetworkListInterval = 720;
        }

        /// <summary>
        /// Chains to the six-argument constructor, then overwrites its defaults with the caller's
        /// values; only the three optional-argument overloads set PollInterval.
        /// </summary>
        public Gateway(uint gatewayID, eGatewayType gatewayType, string gatewayFirmwareVersion, string radioFirmwareVersion, string hostAddress, int port, double reportInterval = 5, bool observeAware = true, double pollInterval = 0, bool hasUrgentTraffic = false, string gatewayIP = "0.0.0.0", string gatewaySubnet = "0.0.0.0", string defaultRouterIP = "0.0.0.0", string gatewayDNS = "0.0.0.0", string secondaryDNS = "0.0.0.0")
            : this(gatewayID, gatewayType, gatewayFirmwareVersion, radioFirmwareVersion, hostAddress, port)
        {
            this.ReportInterval = reportInterval;
            this.ObserveAware = observeAware;
            this.PollInterval = pollInterval;
            this.HasUrgentTraffic = hasUrgentTraffic;
            this.GatewayIP = gatewayIP;
            this.GatewaySubnet = gatewaySubnet;
            this.DefaultRouterIP = defaultRouterIP;
            this.GatewayDNS = gatewayDNS;
            this.SecondaryDNS = secondaryDNS;
        }

        /// <summary>
        /// Chains to the key-storing constructor, so all three keys are set before the optional
        /// values replace its defaults.
        /// </summary>
        public Gateway(uint gatewayID, eGatewayType gatewayType, string gatewayFirmwareVersion, string radioFirmwareVersion, string hostAddress, int port, byte[] preSharedEncryptionKey, byte[] encryptionKey, byte[] encryptionIV, double reportInterval = 5, bool observeAware = true, double pollInterval = 0, bool hasUrgentTraffic = false, string gatewayIP = "0.0.0.0", string gatewaySubnet = "0.0.0.0", string defaultRouterIP = "0.0.0.0", string gatewayDNS = "0.0.0.0", string secondaryDNS = "0.0.0.0")
            : this(gatewayID, gatewayType, gatewayFirmwareVersion, radioFirmwareVersion, hostAddress, port, preSharedEncryptionKey, encryptionKey, encryptionIV)
        {
            this.ReportInterval = reportInterval;
            this.ObserveAware = observeAware;
            this.PollInterval = pollInterval;
            this.HasUrgentTraffic = hasUrgentTraffic;
            this.GatewayIP = gatewayIP;
            this.GatewaySubnet = gatewaySubnet;
            this.DefaultRouterIP = defaultRouterIP;
            this.GatewayDNS = gatewayDNS;
            this.SecondaryDNS = secondaryDNS;
        }

        /// <summary>
        /// The bool in seventh position separates this overload from the keyless optional one; only
        /// this constructor sets DisableNetworkOnServerError.
        /// </summary>
        public Gateway(uint gatewayID, eGatewayType gatewayType, string gatewayFirmwareVersion, string radioFirmwareVersion, string hostAddress, int port, bool disableNetworkOnServerError, double reportInterval = 5, bool observeAware = true, double pollInterval = 0, bool hasUrgentTraffic = false, string gatewayIP = "0.0.0.0", string gatewaySubnet = "0.0.0.0", string defaultRouterIP = "0.0.0.0", string gatewayDNS = "0.0.0.0", string secondaryDNS = "0.0.0.0")
            : this(gatewayID, gatewayType, gatewayFirmwareVersion, radioFirmwareVersion, hostAddress, port)
        {
            this.ReportInterval = reportInterval;
            this.ObserveAware = observeAware;
            this.PollInterval = pollInterval;
            this.HasUrgentTraffic = hasUrgentTraffic;
            this.GatewayIP = gatewayIP;
            this.GatewaySubnet = gatewaySubnet;
            this.DefaultRouterIP = defaultRouterIP;
            this.GatewayDNS = gatewayDNS;
            this.SecondaryDNS = secondaryDNS;
            this.DisableNetworkOnServerError = disableNetworkOnServerError;
        }
        #endregion        

        /// <summary>
        /// Marks the gateway dirty on every call, even when the interval is unchanged, unlike the
        /// Update methods, which compare first.
        /// </summary>
        public void SetGPSReportInterval(double interval)
        {
            GPSReportInterval = interval;
            IsDirty = true;
        }

        public double GetGPSReportInterval()
        {
            return GPSReportInterval;
        }

        public bool getPendingActionControlCommand()
        {   
            return PendingActionControlCommand;
        }
        
        /// <summary>
        /// Creates the list on first access and returns the stored list itself, so a caller's adds
        /// and removes change the pending commands directly.
        /// </summary>
        public List<byte[]> getActionControlCommands()
        {
            if (ActionControlCommands == null)
                ActionControlCommands = new List<Byte[]>();
          
            return ActionControlCommands;
        }

        /// <summary>
        /// Stores the reference as given, null included; the getter and addActionControlCommand
        /// recreate an empty list when they find null.
        /// </summary>
        public void setActionControlCommands(List<byte[]> actionControlCommands)
        {
            ActionControlCommands = actionControlCommands;
        }

        public void addActionControlCommand(byte[] comm)
        {
            if (ActionControlCommands == null)
                ActionControlCommands = new List<Byte[]>();

            ActionControlCommands.Add(comm);
        }

        /// <summary>
        /// Builds an eight-byte command: bytes 0 and 5 are fixed, bytes 1 to 4 hold the gateway ID
        /// and bytes 6 and 7 hold time as a 16-bit integer, both in BitConverter's machine byte
        /// order; on a little-endian machine time 300 fills bytes 6 and 7 with 2C 01.
        /// </summary>
        public static byte[] getAutoConfigCommand(long gatewayID, int time)
        {
            int commSize = 8;
            byte[] commBytes = new byte[commSize];

            commBytes[0] = 0X74;
            // Only the first 4 of the long's 8 bytes are copied; on a little-endian machine these
            // are its low-order bytes, so 0x01020304 becomes 04 03 02 01.
            Array.Copy(BitConverter.GetBytes(gatewayID), 0, commBytes, 1, 4);
            commBytes[5] = 0X04;

            // Convert.ToInt16 throws OverflowException for time outside -32768 to 32767.
            Array.Copy(BitConverter.GetBytes(Convert.ToInt16(time)), 0, commBytes, 6, 2);

            return commBytes;
        }

        public void ForceConfiguration()
        {
            IsDirty = true;
        }

        /// <summary>
        /// Host and port are checked separately, so either difference raises IsDirty; the host
        /// comparison is ordinal and case-sensitive.
        /// </summary>
        public void UpdateServerInformation(string host, ushort port)
        {
            if (ServerHostAddress != host)
                IsDirty = true;

            if (Port != port)
                IsDirty = true;

            this.ServerHostAddress = host;
            this.Port = port;
        }

        /// <summary>
        /// Clamps to 0 through 720 before comparing, so 1000 is stored as 720 and leaves IsDirty
        /// alone if ReportInterval is already 720; negative values become 0.
        /// </summary>
        public void UpdateReportInterval(double reportInterval)
        {
            if (reportInterval < 0)
                reportInterval = 0;

            if (reportInterval > 720)
                reportInterval = 720;

            if (ReportInterval != reportInterval)
                IsDirty = true;

            this.ReportInterval = reportInterval;
        }

        /// <summary>
        /// Same clamp and compare-then-assign as UpdateReportInterval, applied to PollInterval.
        /// </summary>
        public void UpdatePollInterval(double pollInterval)
        {
            if (pollInterval < 0)
                pollInterval = 0;

            if (pollInterval > 720)
                pollInterval = 720;

            if (PollInterval != pollInterval)
                IsDirty = true;

            this.PollInterval = pollInterval;
        }

        /// <summary>
        /// Each of the five strings is compared on its own, and none is checked to be a valid
        /// address.
        /// </summary>
        public void UpdateGatewayIP(string staticIP, string subnet, string defaultRouter, string primaryDNS, string secondaryDNS)
        {
            if (this.GatewayIP != staticIP)
                IsDirty = true;

            if (this.GatewaySubnet != subnet)
                IsDirty = true;

            if (this.DefaultRouterIP != defaultRouter)
                IsDirty = true;

            if (this.GatewayDNS != primaryDNS)
                IsDirty = true;

            if (this.SecondaryDNS != secondaryDNS)
                IsDirty = true;

            this.GatewayIP = staticIP;
            this.GatewaySubnet = subnet;
            this.DefaultRouterIP = defaultRouter;
            this.GatewayDNS = primaryDNS;
            this.SecondaryDNS = secondaryDNS;
        }

        /// <summary>
        /// Only sets the reset flag; IsDirty is left unchanged.
        /// </summary>
        public void ReformNetwork()
        {
            SendResetNetworkRequest = true;
        }

        /// <summary>
        /// A reading below 0.1 V returns 100, as does any battery type other than Lithium9V, the
        /// only type with a curve here.
        /// </summary>
        public static double BatteryPercentageHelper(eGatewayBattery batteryType, double reportedVoltage)
        {
            if (reportedVoltage < .1)
                return 100;

            switch (batteryType)
            {
                case eGatewayBattery.Lithium9V:
                    {
                        // The six points map to 0, 10, 25, 50, 75 and 100 percent; 3.9 V lies
                        // between 3.85 and 4.00 and gives 50 + (0.05 / 0.15) * 25, about 58.3.
                        return BatteryPercentageHelper(3.45, 3.65, 3.7, 3.85, 4.00, 4.20, reportedVoltage);
                    }
            }

            return 100;
        }

        /// <summary>
        /// Checks five segments, each open at its lower point and closed at its upper one, and
        /// interpolates in the segment holding the voltage; at or below zero it gives 0, above
        /// oneHundred it gives 100. The points must rise in order for the segments to line up.
        /// </summary>
        public static double BatteryPercentageHelper(double zero, double ten, double twentyFive, double fifty, double seventyFive, double oneHundred, double reportedVoltage)
        {
            try
            {                
                // Rounds to whole millivolts and keeps the low 15 bits, so 32.768 V or more wraps:
                // 40.0 V gives 40000 & 0x7FFF = 7232, or 7.232 V, which is above 4.20 and yields
                // 100.
                double voltage = (Convert.ToInt32(reportedVoltage * 1000) & 0x7FFF) / 1000.0;
                if (voltage <= zero)
                    return 0;

                if (voltage > zero && voltage <= ten)
                    return LinearInterpolation(voltage, zero, 0, ten, 10);

                if (voltage > ten && voltage <= twentyFive)
                    return LinearInterpolation(voltage, ten, 10, twentyFive, 25);

                if (voltage > twentyFive && voltage <= fifty)
                    return LinearInterpolation(voltage, twentyFive, 25, fifty, 50);

                if (voltage > fifty && voltage <= seventyFive)
                    return LinearInterpolation(voltage, fifty, 50, seventyFive, 75);

                if (voltage > seventyFive && voltage <= oneHundred)
                    return LinearInterpolation(voltage, seventyFive, 75, oneHundred, 100);

                return 100;
            }
            catch
            {
                // Convert.ToInt32 throws for NaN or for a value beyond int range once multiplied
                // by 1000, and that case, like any exception here, reports 0.
                return 0;
            }
        }

        /// <summary>
        /// Evaluates the line through the two points at x; b is the negated y-intercept, hence the
        /// subtraction. Equal X values would divide by zero, but the caller's ranges never reach
        /// that case.
        /// </summary>
        private static double LinearInterpolation(double x, double lowX, double lowY, double highX, double highY)
        {
            var slope = (highY - lowY) / (highX - lowX);
            var b = (slope * lowX) - lowY;
            return (slope * x) - b;
        }
    }
}
