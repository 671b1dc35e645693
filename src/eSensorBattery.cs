/*
 * Names fourteen sensor battery kinds; Line (3) is listed before 1 and 2, so listing order is not
 * numeric order.
 */
namespace Belvador.Mine
{
    public enum eSensorBattery
    {
        Line = 3,
        CR2032 = 1,
        AAx2 = 2,
        AAx1 = 6,
        AAx1r = 7,
        CR123 = 9,
        Type_AA_Alkaline = 10,
        Type_AA_Lithium = 11,
        Type_AAA_Lithium = 12,
        Type_D_WaterTight_Lithium = 13,
        TADIRAN3 = 14,
        FANSO3 = 15,
        EEMB = 16,
        Type_SAFT = 17
    }
}
