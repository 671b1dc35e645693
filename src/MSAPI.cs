using System;
using BelvadorAPN;

namespace Belvador.Mine
{
    /// <summary>
    /// One radio frame, read from a gateway's Data packet or built to go down to it.
    /// Layout: [0] 0xC5, [1] L (the frame is L + 3 bytes long), [2] flag (2: urgent, else 0),
    /// [3] message type (eMessageType, or 85 to 87 for a reading), [4-7] the sensor's or gateway's
    /// ID (little-endian), [8 .. L+1] the body, [L+2] CRC-8 (polynomial 0x07, start 0) of bytes
    /// 0 to L+1. Bodies of the frames that come up:
    ///   85, 86 reading: [8-9] node description (the sensor's application), [10] state,
    ///     [11] RSSI in dBm (signed), [12-13] voltage in millivolts, [14 ..] the reading's bytes;
    ///   87 reading: as 85, with a 4-byte credential before the CRC, which vouches for the bytes
    ///     from [3] up to it;
    ///   ConfigurationWriteAck: [8] section; ConfigurationReadReply: [8] section, [9 ..] its data;
    ///   ActionControlAck: no body; ParentMessage: [8-11] parent ID, [12 ..] firmware version;
    ///   SensorStatus: [8] status, [9-10] sensor type (the application).
    /// Numbers are little-endian.
    /// </summary>
    public class MSAPI
    {
        public enum StatusTypes
        {
            UnknownSensor = 1
        }

        public byte[] frame;

        public DateTime MessageDate { get; set; }
        public long APNID { get; set; }
        public int ProtocolVersion { get; set; }

        public event EventHandler<WriteConfigEventArgs> WriteDataAck;
        public event EventHandler<ReadConfigEventArgs> ReadDataAck;
        public event EventHandler<ActionCtrlEventArgs> ACTLAck;
        public event EventHandler<ParentMessageEventArgs> ParentMsg;
        public event EventHandler<SensorStatusEventArgs> SensorStatus;

        /// <summary>
        /// Reads a received frame.
        /// </summary>
        public MSAPI(byte[] frame)
        {
            this.frame = frame;
            if (Command == 85 || Command == 86 || Command == 87)
                DM_NodeDesc = BitConverter.ToUInt16(frame, 8);
        }

        /// <summary>
        /// Builds the frame that carries a command down: command[0] is its message type and
        /// command[1..4] the ID.
        /// </summary>
        public MSAPI(byte[] command, byte flag)
        {
            frame = new byte[command.Length + 4];
            frame[0] = 0xC5;
            frame[1] = Convert.ToByte(command.Length + 1);
            frame[2] = flag;
            Array.Copy(command, 0, frame, 3, command.Length);
            frame[frame.Length - 1] = CalcFrameCRC();
        }

        public byte Command { get { return frame[3]; } }

        public byte FrameCRC { get { return frame[frame.Length - 1]; } }

        public byte CalcFrameCRC()
        {
            byte crc = 0;
            for (int i = 0; i < frame.Length - 1; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
            }
            return crc;
        }

        public long ExtractCMDAddress()
        {
            return BitConverter.ToUInt32(frame, 4);
        }

        #region Sensor readings

        public long DM_SensorID { get { return ExtractCMDAddress(); } }
        public int DM_NodeDesc { get; set; }
        public int DM_State { get { return frame[10]; } }
        public int DM_RssiInbound { get { return (sbyte)frame[11]; } }
        public double DM_Voltage { get { return BitConverter.ToUInt16(frame, 12) / 1000.0; } }
        public DateTime DM_MessageDate { get { return MessageDate; } }
        public byte[] DM_RawData { get { return Slice(14, ReadingEnd); } }
        public uint DM_AuthCred { get { return BitConverter.ToUInt32(frame, ReadingEnd); } }
        public byte[] DM_AuthMsg { get { return Slice(3, ReadingEnd); } }

        // Where the reading's bytes end: at the credential of an 87, else at the CRC
        private int ReadingEnd { get { return frame.Length - (Command == 87 ? 5 : 1); } }

        private byte[] Slice(int start, int end)
        {
            byte[] bytes = new byte[end - start];
            Array.Copy(frame, start, bytes, 0, bytes.Length);
            return bytes;
        }

        #endregion

        /// <summary>
        /// Raises the event of a reply; returns an empty string, or a message for a command it
        /// does not know.
        /// </summary>
        public string RX_SHandler()
        {
            long id = ExtractCMDAddress();
            switch ((eMessageType)Command)
            {
                case eMessageType.ConfigurationWriteAck:
                    WriteDataAck?.Invoke(this, new WriteConfigEventArgs(id, frame[8]));
                    break;
                case eMessageType.ConfigurationReadReply:
                    ReadDataAck?.Invoke(this, new ReadConfigEventArgs(id, frame[8], Slice(9, frame.Length - 1)));
                    break;
                case eMessageType.ActionControlAck:
                    ACTLAck?.Invoke(this, new ActionCtrlEventArgs(id));
                    break;
                case eMessageType.ParentMessage:
                    ParentMsg?.Invoke(this, new ParentMessageEventArgs(id, BitConverter.ToUInt32(frame, 8), Slice(12, frame.Length - 1)));
                    break;
                case eMessageType.SensorStatus:
                    SensorStatus?.Invoke(this, new SensorStatusEventArgs(id, frame[8], BitConverter.ToUInt16(frame, 9)));
                    break;
                default:
                    return string.Format("Unknown command {0}", Command);
            }
            return string.Empty;
        }
    }

    public class WriteConfigEventArgs : EventArgs
    {
        public long SensorID { get; private set; }
        public int ConfigSection { get; private set; }

        public WriteConfigEventArgs(long sensorID, int configSection)
        {
            SensorID = sensorID;
            ConfigSection = configSection;
        }
    }

    public class ReadConfigEventArgs : EventArgs
    {
        public long SensorID { get; private set; }
        public int ConfigSection { get; private set; }
        public byte[] Data { get; private set; }

        public ReadConfigEventArgs(long sensorID, int configSection, byte[] data)
        {
            SensorID = sensorID;
            ConfigSection = configSection;
            Data = data;
        }
    }

    public class ActionCtrlEventArgs : EventArgs
    {
        public long SID { get; private set; }

        public ActionCtrlEventArgs(long sid)
        {
            SID = sid;
        }
    }

    public class ParentMessageEventArgs : EventArgs
    {
        public long SensorID { get; private set; }
        public long ParentID { get; private set; }
        public byte[] Payload { get; private set; }

        public ParentMessageEventArgs(long sensorID, long parentID, byte[] payload)
        {
            SensorID = sensorID;
            ParentID = parentID;
            Payload = payload;
        }
    }

    public class SensorStatusEventArgs : EventArgs
    {
        public long ID { get; private set; }
        public int Status { get; private set; }
        public int SensorType { get; private set; }

        public SensorStatusEventArgs(long id, int status, int sensorType)
        {
            ID = id;
            Status = status;
            SensorType = sensorType;
        }
    }
}
