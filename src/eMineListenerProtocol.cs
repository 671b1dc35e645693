/*
 * Names listener transports; TCPAndUDP, at 0, is this type's default value.
 */
namespace Belvador.Mine
{
    public enum eMineListenerProtocol
    {
        TCPAndUDP = 0,
        TCP = 1,
        UDP = 2
    }
}
