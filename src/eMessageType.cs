namespace BelvadorAPN
{
    /// <summary>
    /// The message type of a radio frame (its byte 3, see MSAPI). Numbers are explicit; never
    /// renumber or reuse one. 85 to 87 are sensor readings and 0x74 a gateway's auto-configuration
    /// command.
    /// </summary>
    public enum eMessageType
    {
        ConfigurationSetSensorCommand = 0x20,
        ConfigurationGetSensorCommand = 0x21,
        ConfigurationWriteAck = 0x30,
        ConfigurationReadReply = 0x31,
        ActionControlAck = 0x32,
        ParentMessage = 0x33,
        SensorStatus = 0x34
    }
}
