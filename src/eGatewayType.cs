/*
 * Names fourteen gateway types; numbers 6, 15 and 16 are skipped, and none is 0, so
 * default(eGatewayType) matches no member.
 */
namespace Belvador.Mine
{
    public enum eGatewayType
    {
        eGateway = 1,
        USB = 2,
        SensusCollector = 3,
        SensusCollector2 = 4,
        eGatewayGPRS = 5,
        Ethernet_3_0 = 7,
        AMG001 = 8,
        ETL001 = 9,
        ETL002 = 10,
        ELTE001 = 11,
        LTE001 = 12,
        MT001E = 13,
        MT004E = 14,
        CGW2 = 17
    }
}
