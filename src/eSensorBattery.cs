namespace Belvador.Mine
{
    /// <summary>
    /// Members are not listed in numeric order; each value is explicit, so reordering lines changes
    /// nothing.
    /// </summary>
    public enum eSensorBattery
    {
        Line = 3,
        CR2032 = 1,
        AAx2 = 2,
        AAx1 = 6,
        AAx1r = 7,
        CR123 = 9
    }
}
