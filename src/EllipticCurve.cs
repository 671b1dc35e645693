using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;
using BigInteger = System.Numerics.BigInteger;

namespace Belvador
{
    /// <summary>
    /// A point of a 256-bit curve as it travels: X then Y, 32 big-endian bytes each. All zeros is
    /// the point at infinity.
    /// </summary>
    public class EllipticCurvePoint
    {
        private readonly byte[] _Bytes = new byte[64];

        public EllipticCurvePoint(byte[] buffer, int offset)
        {
            Array.Copy(buffer, offset, _Bytes, 0, 64);
        }

        public byte[] toArray()
        {
            return (byte[])_Bytes.Clone();
        }

        public bool IsInfinityPoint()
        {
            return Array.TrueForAll(_Bytes, b => b == 0);
        }

        /// <summary>
        /// The 16-byte AES key: X's bytes from offset.
        /// </summary>
        public byte[] extractAESKEY(int offset)
        {
            byte[] key = new byte[16];
            Array.Copy(_Bytes, offset, key, 0, 16);
            return key;
        }

        /// <summary>
        /// The 16-byte AES IV: Y's bytes from offset.
        /// </summary>
        public byte[] extractAESIV(int offset)
        {
            byte[] iv = new byte[16];
            Array.Copy(_Bytes, 32 + offset, iv, 0, 16);
            return iv;
        }
    }

    /// <summary>
    /// Elliptic-curve Diffie-Hellman on a named curve ("Secp256R1": NIST P-256).
    /// </summary>
    public class EllipticCurveCryptoProvider
    {
        private readonly ECDomainParameters _Domain;

        public EllipticCurveCryptoProvider(string curveName)
        {
            _Domain = new ECDomainParameters(ECNamedCurveTable.GetByName(curveName.ToLowerInvariant()));
        }

        public void MakeKeyPair(out BigInteger privateKey, out EllipticCurvePoint publicKey)
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(_Domain, new SecureRandom()));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();

            privateKey = new BigInteger(((ECPrivateKeyParameters)pair.Private).D.ToByteArrayUnsigned(), isUnsigned: true, isBigEndian: true);
            publicKey = ToPoint(((ECPublicKeyParameters)pair.Public).Q);
        }

        /// <summary>
        /// The private key times the point.
        /// </summary>
        public EllipticCurvePoint DeriveSharedSecret(BigInteger privateKey, EllipticCurvePoint point)
        {
            byte[] bytes = point.toArray();
            ECPoint q = _Domain.Curve.CreatePoint(new BcBigInteger(1, bytes, 0, 32), new BcBigInteger(1, bytes, 32, 32));
            return ToPoint(q.Multiply(new BcBigInteger(1, privateKey.ToByteArray(isUnsigned: true, isBigEndian: true))));
        }

        private static EllipticCurvePoint ToPoint(ECPoint p)
        {
            byte[] bytes = new byte[64];
            p = p.Normalize();
            if (!p.IsInfinity)
                Array.Copy(p.GetEncoded(false), 1, bytes, 0, 64);
            return new EllipticCurvePoint(bytes, 0);
        }
    }
}
