using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Xunit;
using static Belvador.Mine.Tests.GatewaySide;

namespace Belvador.Mine.Tests
{
    public class SecurityTests
    {
        private static readonly byte[] Key = Enumerable.Range(101, 16).Select(i => (byte)i).ToArray();
        private static readonly byte[] IV = Enumerable.Range(201, 16).Select(i => (byte)i).ToArray();

        [Fact]
        public void Startup_WithPreSharedKey_RecordsTheGateway_AndSendsItsNewKeyUnderThatKey()
        {
            MineServer server = Server();
            byte[] preSharedKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            Gateway gateway = new Gateway(100, eGatewayType.USB, "", "", "host", 3000, preSharedKey, null, null);
            server.RegisterGateway(gateway);
            int persisted = 0;
            server.PersistGateway += (sender, e) => persisted++;
            byte[] payload = { 1, 2, 3, 4, 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };

            byte[] answer = server.ProcessBytes(Packet(100, eGatewayMessageType.Startup_Message, 4, payload, version: 3));

            Assert.Equal("1.2.3.4", gateway.GatewayFirmwareVersion);
            Assert.Equal("001A2B3C4D5E", gateway.ExternalIdentifier);
            Assert.Equal(1, persisted);
            Assert.Equal(11, answer[14]);
            Assert.Equal(18 + 48, answer.Length);
            byte[] keys = Aes128(false, answer[18..50], preSharedKey, answer[50..66]);
            Assert.Equal(gateway.EncryptionKey, keys[..16]);
            Assert.Equal(gateway.EncryptionIV[..12], keys[16..28]);
            Assert.Equal(preSharedKey[12..], keys[28..]);
        }

        [Fact]
        public void Startup_FromVersion4_AgreesOnKeyAndIVByEllipticCurveDiffieHellman()
        {
            MineServer server = Server();
            Gateway gateway = Register(server, 100, eGatewayType.MT004E);
            X9ECParameters curve = ECNamedCurveTable.GetByName("secp256r1");
            BigInteger privateKey = new BigInteger(255, new SecureRandom()).Add(BigInteger.One);
            byte[] payload = new byte[74];
            Array.Copy(curve.G.Multiply(privateKey).Normalize().GetEncoded(false), 1, payload, 4, 64);
            new byte[] { 0xA0, 0xB1, 0xC2, 0xD3, 0xE4, 0xF5 }.CopyTo(payload, 68);

            byte[] answer = server.ProcessBytes(Packet(100, eGatewayMessageType.Startup_Message, 0, payload, version: 4));

            Assert.Equal("A0B1C2D3E4F5", gateway.ExternalIdentifier);
            Assert.Equal(18 + 64, answer.Length);
            ECPoint serverPoint = curve.Curve.CreatePoint(new BigInteger(1, answer, 18, 32), new BigInteger(1, answer, 50, 32));
            byte[] shared = serverPoint.Multiply(privateKey).Normalize().GetEncoded(false);
            Assert.Equal(shared[1..17], gateway.EncryptionKey);
            Assert.Equal(shared[33..49], gateway.EncryptionIV);
        }

        [Fact]
        public void Startup_FromUnregisteredGateway_RaisesUnknownGatewayWithItsType()
        {
            MineServer server = Server();
            List<UnknownGatewayEventArgs> unknown = new List<UnknownGatewayEventArgs>();
            server.UnknownGateway += (sender, e) => unknown.Add(e);

            Assert.Throws<Exception>(() => server.ProcessBytes(Packet(555, eGatewayMessageType.Data, 0)));
            Assert.Empty(unknown);
            Assert.Throws<Exception>(() => server.ProcessBytes(Packet(555, eGatewayMessageType.Startup_Message, (int)eGatewayType.LTE001, new byte[10])));

            UnknownGatewayEventArgs args = Assert.Single(unknown);
            Assert.Equal(555u, args.GatewayID);
            Assert.Equal(eGatewayType.LTE001, args.GatewayType);
        }

        [Fact]
        public void EncryptedPacket_IsDecryptedAndProcessed_AndAnsweredEncrypted()
        {
            MineServer server = Server();
            server.RegisterGateway(new Gateway(100, eGatewayType.USB, "1.0.0.0", "2.2.0.0", "host", 3000, Key.ToArray(), IV.ToArray()));
            server.RegisterSensor(100, new Sensor(1001, eSensorApplication.Temperature, "1.0.0.0", "GEN1"));
            List<SensorMessage> messages = new List<SensorMessage>();
            server.SensorMessage += (sender, e) => messages.AddRange(e.SensorMessages);
            byte[] plain = Packet(100, eGatewayMessageType.Data, 1, Payload(DateTime.UtcNow, Reading(85, 1001, 2, 0, -70, 2950, new byte[] { 0x15, 0x01 })), security: 0xA1B2C3D4);
            byte[] data = new byte[(plain.Length - 10 + 2 + 15) / 16 * 16];
            Array.Copy(plain, 10, data, 0, plain.Length - 10);
            BitConverter.GetBytes((short)plain.Length).CopyTo(data, data.Length - 2);
            byte[] packet = plain[..10].Concat(Aes128(true, data, Key, IV[..12].Concat(plain[4..8]).ToArray())).ToArray();

            byte[] answer = server.ProcessBytes(packet);

            Assert.Equal(277L, Assert.Single(messages).Data.Single().Value);
            byte[] decrypted = Aes128(false, answer[10..], Key, IV[..12].Concat(answer[4..8]).ToArray());
            short length = BitConverter.ToInt16(decrypted, decrypted.Length - 2);
            Assert.Equal(18, length);
            Assert.Equal(1, decrypted[14 - 10]);
            Assert.Equal(0, (answer.Length - 10) % 16);
        }

        [Fact]
        public void PacketThatFailsToDecrypt_IsAnsweredWithTheStartupAnswerOnceAnHour()
        {
            MineServer server = Server();
            server.RegisterGateway(new Gateway(100, eGatewayType.USB, "1.0.0.0", "2.2.0.0", "host", 3000, Key.ToArray(), IV.ToArray()));
            byte[] packet = Packet(100, eGatewayMessageType.Data, 0, new byte[5], security: 1);

            byte[] answer = server.ProcessBytes(packet);

            Assert.Equal(18, answer.Length);
            Assert.Equal(11, answer[14]);
            Assert.Equal(0u, BitConverter.ToUInt32(answer, 4));
            Assert.Null(server.ProcessBytes(packet));
        }
    }
}
