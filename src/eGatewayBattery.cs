/*
 * Names three gateway battery kinds by explicit, non-consecutive numeric values.
 */
namespace Belvador.Mine
{
    public enum eGatewayBattery
    {
        Line = 3,
        Lithium9V = 4,
        LiPo_Cellular = 12
    }
}
