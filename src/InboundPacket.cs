/*
 * Carries the header fields that MineUDPSocket parses from a datagram, together with the whole
 * message, whose bytes after the 16-byte header Payload exposes.
 */
using System;

namespace Belvador.Mine
{
    internal class InboundPacket
    {
        public uint Security
        {
            get { return this._Security; }
            set { this._Security = value; }
        }
        private UInt32 _Security = 0;

        public UInt32 GatewayID
        {
            get { return this._GatewayID; }
            set { this._GatewayID = value; }
        }
        private UInt32 _GatewayID = 0;

        public int Version
        {
            get { return this._Version; }
            set { this._Version = value; }
        }
        /// <summary>
        /// Version, Power, Response and MessageCount start at int.MinValue until assigned, a value
        /// that no byte or 16-bit field parsed into them can take.
        /// </summary>
        private int _Version = int.MinValue;

        public int Power
        {
            get { return this._Power; }
            set { this._Power = value; }
        }
        private int _Power = int.MinValue;

        public int Response
        {
            get { return this._Response; }
            set { this._Response = value; }
        }
        private int _Response = int.MinValue;

        public int MessageCount
        {
            get { return this._MessageCount; }
            set { this._MessageCount = value; }
        }
        private int _MessageCount = int.MinValue;

        public byte[] Message
        {
            get { return this._Message; }
            set { this._Message = value; }
        }
        private byte[] _Message = null;

        public DateTime ReceivedDate
        {
            get { return this._ReceivedDate; }
            set { this._ReceivedDate = value; }
        }
        private DateTime _ReceivedDate = DateTime.MinValue;

        public bool More
        {
            get { return this._More; }
            set { this._More = value; }
        }
        private bool _More = false;

        public int Sequence
        {
            get { return this._Sequence; }
            set { this._Sequence = value; }
        }
        private int _Sequence = 0;

        /// <summary>
        /// Returns a fresh copy of every byte from offset 16 on each call, so a 40-byte message
        /// yields 24 bytes. Message must be set and at least 16 bytes long: a null Message throws,
        /// and a shorter one gives a negative array length.
        /// </summary>
        public byte[] Payload
        {
            get
            {
                //this.Message[16] will be the 17th byte
                byte[] buffer = new byte[this.Message.Length - 16];
                Array.Copy(this.Message, 16, buffer, 0, buffer.Length);
                return buffer;
            }
        }
    }
}
