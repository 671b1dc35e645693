using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Belvador
{
    /// <summary>
    /// AES-128 in CBC mode without padding: callers hand in whole 16-byte blocks, so the output is
    /// as long as the input.
    /// </summary>
    public static class GW_Encryption
    {
        public static byte[] Encrypt128(byte[] data, byte[] key, byte[] iv)
        {
            return Process(true, data, key, iv);
        }

        public static byte[] Decrypt128(byte[] data, byte[] key, byte[] iv)
        {
            return Process(false, data, key, iv);
        }

        public static byte[] KeyGenerator()
        {
            return RandomNumberGenerator.GetBytes(16);
        }

        public static byte[] IVGenerator()
        {
            return RandomNumberGenerator.GetBytes(16);
        }

        private static byte[] Process(bool encrypt, byte[] data, byte[] key, byte[] iv)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/CBC/NoPadding");
            cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key), iv));
            return cipher.DoFinal(data);
        }
    }
}
