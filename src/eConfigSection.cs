/*
 * Names four configuration sections by explicit values in two consecutive pairs.
 */
namespace Belvador.Mine
{
    public enum eConfigSection
    {
        General_1 = 24,
        General_2 = 25,
        Profile_1 = 28,
        Profile_2 = 29,
    }
}
