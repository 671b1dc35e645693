namespace Belvador.Mine
{
    /// <summary>
    /// Values are explicit and sparse, so new models need their own fixed numbers.
    /// </summary>
    public enum eGatewayType
    {
        USB = 2,
        Ethernet_3_0 = 7,
        CGW2 = 17
    }
}
