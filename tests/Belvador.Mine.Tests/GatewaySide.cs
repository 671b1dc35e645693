using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

namespace Belvador.Mine.Tests
{
    /// <summary>
    /// What a gateway sends and reads, written from the packet layout in the README.
    /// </summary>
    internal static class GatewaySide
    {
        /// <summary>
        /// Frame times are whole uint seconds counted from this date.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static MineServer Server()
        {
            // Port 0, because tests built on this only call ProcessBytes and never StartServer.
            return new MineServer(eMineListenerProtocol.TCP, IPAddress.Loopback, 0);
        }

        public static Gateway Register(MineServer server, uint gatewayID, eGatewayType type = eGatewayType.USB, params uint[] sensorIDs)
        {
            Gateway gateway = new Gateway(gatewayID, type, "1.0.0.0", "2.2.0.0", "127.0.0.1", 3000);
            server.RegisterGateway(gateway);
            foreach (uint sensorID in sensorIDs)
                server.RegisterSensor(gatewayID, new Sensor(sensorID, eSensorApplication.Temperature, "1.0.0.0", "GEN1"));
            return gateway;
        }

        /// <summary>
        /// Header: gateway ID at 0, security at 4, version at 8, power 3300 at 10, type at 12, more
        /// flag at 13, message count at 14, payload from 16. BitConverter writes in host order,
        /// which is little-endian on the usual platforms.
        /// </summary>
        public static byte[] Packet(uint gatewayID, eGatewayMessageType type, int messageCount, byte[] payload = null, bool more = false, byte version = 2, uint security = 0)
        {
            payload = payload ?? new byte[0];
            byte[] packet = new byte[16 + payload.Length];
            BitConverter.GetBytes(gatewayID).CopyTo(packet, 0);
            BitConverter.GetBytes(security).CopyTo(packet, 4);
            packet[8] = version;
            BitConverter.GetBytes((ushort)3300).CopyTo(packet, 10);
            packet[12] = (byte)type;
            packet[13] = (byte)(more ? 1 : 0);
            BitConverter.GetBytes((ushort)messageCount).CopyTo(packet, 14);
            payload.CopyTo(packet, 16);
            return packet;
        }

        /// <summary>
        /// A Data packet's payload: each frame after its 4-byte time.
        /// </summary>
        public static byte[] Payload(DateTime time, params byte[][] frames)
        {
            MemoryStream payload = new MemoryStream();
            foreach (byte[] frame in frames)
            {
                // The uint cast drops fractions of a second, and every frame gets the same time.
                payload.Write(BitConverter.GetBytes((uint)(time - Epoch).TotalSeconds), 0, 4);
                payload.Write(frame, 0, frame.Length);
            }
            return payload.ToArray();
        }

        public static byte[] Frame(int type, uint id, params byte[] body)
        {
            // Head of 0xC5, length, a byte left 0 and type, then the 4-byte ID, body and CRC. The
            // length byte counts from the type byte on, so a 6-byte body gives 15 bytes and length
            // 12; it wraps past 255.
            byte[] frame = new byte[body.Length + 9];
            frame[0] = 0xC5;
            frame[1] = (byte)(frame.Length - 3);
            frame[3] = (byte)type;
            BitConverter.GetBytes(id).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            frame[frame.Length - 1] = Crc(frame, frame.Length - 1);
            return frame;
        }

        public static byte[] Reading(int command, uint sensorID, ushort application, byte state, sbyte rssi, ushort millivolts, byte[] data, params byte[] credential)
        {
            // Application, state, RSSI and millivolts, then data and the optional credential.
            byte[] body = new byte[6 + data.Length + credential.Length];
            BitConverter.GetBytes(application).CopyTo(body, 0);
            body[2] = state;
            body[3] = (byte)rssi;
            BitConverter.GetBytes(millivolts).CopyTo(body, 4);
            data.CopyTo(body, 6);
            credential.CopyTo(body, 6 + data.Length);
            return Frame(command, sensorID, body);
        }

        public static byte Crc(byte[] bytes, int count)
        {
            // CRC-8 with polynomial 0x07, starting at 0 and unreflected, over every byte before
            // the CRC, 0xC5 included.
            int crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = ((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1) & 0xFF;
            }
            return (byte)crc;
        }

        /// <summary>
        /// The frames of an answer, which follow its 16-byte header and 2-byte count.
        /// </summary>
        public static List<byte[]> Frames(byte[] answer)
        {
            List<byte[]> frames = new List<byte[]>();
            for (int index = 18; index < answer.Length; index += answer[index + 1] + 3)
            {
                byte[] frame = new byte[answer[index + 1] + 3];
                Array.Copy(answer, index, frame, 0, frame.Length);
                Assert.Equal(0xC5, frame[0]);
                Assert.Equal(Crc(frame, frame.Length - 1), frame[frame.Length - 1]);
                frames.Add(frame);
            }
            // The count at 16 must equal the frames found, so a short or overlong answer fails
            // here.
            Assert.Equal(frames.Count, BitConverter.ToUInt16(answer, 16));
            return frames;
        }

        public static byte[] Aes128(bool encrypt, byte[] data, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                // PaddingMode.None throws unless the data is a whole number of 16-byte blocks.
                return encrypt ? aes.EncryptCbc(data, iv, PaddingMode.None) : aes.DecryptCbc(data, iv, PaddingMode.None);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a port. The listener is stopped so the server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
