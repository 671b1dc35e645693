/*
 * Names thirteen gateway message kinds, numbered without gaps from 0 to 12.
 */
namespace Belvador.Mine
{
    /// <summary>
    /// Numbers are explicit; never renumber existing kinds.
    /// </summary>
    public enum eGatewayMessageType
    {
        /// <summary>
        /// Being 0, Data is what default(eGatewayMessageType) and unset fields of this type hold.
        /// </summary>
        Data = 0,
        Sensor_Configuration = 1,
        Sensor_List = 2,
        Gateway_Configuration_Updated = 3,
        Network_Was_Reset = 4,
        Gateway_Was_Reset = 5,
        FirmwareInitiateRequest = 6,
        GatewaySettingsRequest = 7,
        Gateway_Configuration = 8,
        FirmwarePackage = 9,
        Status_Information = 10,
        Startup_Message = 11,
        TracePacket = 12,
    }
}
