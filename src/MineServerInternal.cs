/*
 * Turns raw gateway packets into server state changes and builds the byte replies that go back.
 * ProcessBytes answers short ping strings, parses the 16-byte packet header, decrypts when the
 * security field is set, resolves the gateway and hands the packet to ProcessPacket, which
 * dispatches on the message-type byte. ParseMessage and ProcessMessages split data packets into
 * sensor frames. Control frames raise acknowledgement events, and the handlers here use them to
 * update sensor and gateway flags. Replies start from ResponseHeader, carry a two-byte count, then
 * a configuration page, command frames, sensor IDs or key material, and are encrypted last;
 * GetGatewayConfiguration and SaveGatewayConfiguration use matching per-type page offsets.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using BaseApplication;
using Org.BouncyCastle.Crypto.Digests;
using System.Numerics;

namespace Belvador.Mine
{
	public partial class MineServer
    {
        #region TCP/UDP Server
        /// <summary>
        /// Guards ActivePackets, which concurrent ProcessBytes calls share.
        /// </summary>
        private object threadLock = new object();
        /// <summary>
        /// Recently received packets, checked for a matching gateway ID and sequence. Entries older
        /// than 15 seconds are pruned on every non-duplicate packet.
        /// </summary>
        private List<InboundPacket> ActivePackets = new List<InboundPacket>();

        /// <summary>
        /// Searches only the in-memory gateways and does not consult DataAccess. Returns the first
        /// gateway whose identifier matches exactly, or null.
        /// </summary>
        internal Gateway FindGatewayByExternalIdentifier(string externalIdentifier)
        {
            return _Gateways.Values.FirstOrDefault(o => o.ExternalIdentifier == externalIdentifier);
        }

        /// <summary>
        /// Number of ProcessBytes calls in progress. It is changed only through Interlocked, so
        /// concurrent calls keep it consistent.
        /// </summary>
        private int _RunningPackets = 0;

        /// <summary>
        /// Entry point for one received packet; it returns the reply bytes. Inputs shorter than 16
        /// bytes are treated as ASCII requests and always return, with an empty array when nothing
        /// matches. Longer inputs return ProcessPacket's reply, or resetDataAck's reply after a
        /// failed decryption. Every other path, including duplicates, unknown gateways and caught
        /// exceptions, ends at the final throw.
        /// </summary>
        public byte[] ProcessBytes(byte[] Message)
        {
            uint tempGatewayId = 0;//used for error logging.
            
            byte[] response = new byte[0];
            try
            {
                System.Threading.Interlocked.Increment(ref _RunningPackets);

                if (Message.Length < 16)
                {
                    // This is for the basic version get attempts
                    try
                    {
                        // "UDPTest" and "TCPTest" get "Success". A "gwp=" request carries a
                        // decimal gateway ID, matched without regard to case and with NUL padding
                        // removed, so "GWP=1234" followed by NUL bytes becomes 1234.
                        string test = Encoding.ASCII.GetString(Message);

                        if (test == "UDPTest" || test == "TCPTest")
                        {
                            response = Encoding.ASCII.GetBytes("Success");
                        }
                        else if (test.ToLower().StartsWith("gwp="))
                        {
                            uint gwId = Convert.ToUInt32(test.ToLower().Replace("gwp=", "").Replace("\0",""));
                            var gateway = FindGateway(gwId);

                            if (gateway != null)
                            {
                                // "CB" is chosen while EnqueueCommand's urgent flag is set on the
                                // gateway. An unknown gateway leaves the reply empty.
                                if (!gateway.HasUrgentTraffic)
                                    response = Encoding.ASCII.GetBytes("OK");
                                else
                                    response = Encoding.ASCII.GetBytes("CB");   // Callback
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A non-numeric ID makes Convert throw. The error is logged here, and the
                        // empty reply is still returned.
                        OnLogException(ex, "MineServerInternal.ProcessBytes(byte[] Message) invalid ping");
                    }

                    return response;
                }


                Gateway sensorGateway = null;
                InboundPacket newPacket = new InboundPacket();
                newPacket.ReceivedDate = DateTime.UtcNow;
                // Header layout: bytes 0-3 gateway ID, 4-7 security, 8 version, 9 sequence, 10-11
                // power, 12 message type, 13 more flag, 14-15 message count. Multi-byte fields are
                // read with BitConverter in the machine's byte order.
                newPacket.Version = Message[8];
                newPacket.Sequence = Message[9];

                uint gatewayID = BitConverter.ToUInt32(Message, 0);//udp || tcp
                tempGatewayId = gatewayID;
                newPacket.GatewayID = gatewayID;

                // uint.MaxValue marks a gateway that has no assigned ID. The lookup is skipped,
                // and such a packet can only be matched later by its external identifier.
                if (newPacket.GatewayID < uint.MaxValue)
                    sensorGateway = FindGateway(newPacket.GatewayID);

                newPacket.Security = BitConverter.ToUInt32(Message, 4);

                bool failedDecryptionCheck = false;
                // Only the bytes from offset 10 onward are encrypted, so the gateway ID and IV
                // bytes 4-7 can be read first. A packet from an unknown gateway is never
                // decrypted.
                if (newPacket.Security > 0 && sensorGateway != null)
                {
                    try
                    {
                        Message = DecryptPacket(sensorGateway, Message);

                        // A type byte that is not a defined eGatewayMessageType is treated as a
                        // failed decryption, as is any exception thrown by DecryptPacket.
                        if (!Enum.IsDefined(typeof(eGatewayMessageType), (int)Message[12]))
                        {
                            failedDecryptionCheck = true;
                        }
                    }
                    catch
                    {
                        failedDecryptionCheck = true;
                    }
                }

                if (failedDecryptionCheck)
                {
                    // Sends a fresh, unencrypted startup reply at most once every 60 minutes per
                    // gateway. Inside that window resetDataAck returns null, and null becomes this
                    // call's result.
                    response = resetDataAck(sensorGateway, newPacket);
                    return response;
                }

                // These fields lie in the encrypted part of the packet, so they are read only
                // after decryption.
                newPacket.Power = BitConverter.ToUInt16(Message, 10);
                newPacket.Response = Message[12];
                newPacket.More = Message[13] != 0;
                newPacket.MessageCount = BitConverter.ToUInt16(Message, 14);
                newPacket.Message = Message;

                bool foundDuplicatePacket = false;

                // Under the lock, looks for a packet from the same gateway with the same sequence
                // number, and adds a non-duplicate to the list in the same locked section.
                lock (threadLock)
                {
                    foreach (InboundPacket packet in ActivePackets)
                    {
                        if (packet.GatewayID == newPacket.GatewayID && packet.Sequence == newPacket.Sequence)
                        {
                            foundDuplicatePacket = true;
                            break;
                        }
                    }

                    if (!foundDuplicatePacket)
                        ActivePackets.Add(newPacket);
                }

                if (!foundDuplicatePacket)
                {
                    // The new packet is taken out again at once, and every entry received more
                    // than 15 seconds ago is dropped. The loop walks backwards so that RemoveAt
                    // does not shift entries still to be checked.
                    lock (threadLock)
                    {
                        ActivePackets.Remove(newPacket);
                        for (int i = ActivePackets.Count; i > 0; i--)
                        {
                            if (ActivePackets[i - 1].ReceivedDate < DateTime.UtcNow.AddSeconds(-15))
                                ActivePackets.RemoveAt(i - 1);
                        }
                    }

                    //Check for gateways with auto config responding after a reset network that don't curretly have an encryption key registered. Match uid to external identifier.
                    if (newPacket.GatewayID == uint.MaxValue && newPacket.Security == 0 && newPacket.Response == (int)eGatewayMessageType.GatewaySettingsRequest)
                        sensorGateway = FindGatewayByExternalIdentifier(BitConverter.ToString(newPacket.Message, 16, 6).Replace("-", ""));
                    
                    //Process packet as normal
                    if (sensorGateway != null)
                    {
                        // A gateway found by ID or by external identifier always gets its reply
                        // from ProcessPacket. The identifier match above reads six bytes at offset
                        // 16 as hex without dashes, so 01 02 03 04 05 06 becomes "010203040506".
                        return ProcessPacket(newPacket, sensorGateway);
                    }
                    else if (newPacket.Response == (int)eGatewayMessageType.Startup_Message)
                    {
                        // For an unregistered gateway's startup message, the message-count field
                        // carries the gateway type so a host can register the gateway from
                        // UnknownGateway. No reply is returned, and the call ends at the final
                        // throw.
                        eGatewayType type = (eGatewayType)newPacket.MessageCount;

                        try
                        {
                            OnUnknownGateway(newPacket.GatewayID, type);
                        }
                        catch (Exception ex)
                        {
                            OnLogException(ex, "proccessmessages -> proccessing unknowngateway");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Parsing errors and errors from ProcessPacket land here. They are logged, and the
                // call then reaches the final throw.
                OnLogException(ex, "MineServerInternal.ProcessBytes(byte[] Message)");
            }
            finally
            {
                // Runs on every path, including the early returns, so the counter always drops
                // back.
                System.Threading.Interlocked.Decrement(ref _RunningPackets);
            }

            // Reached whenever no reply was returned above, so the caller gets an exception
            // instead of bytes. The message names the gateway ID from the header, or 0 if the
            // header was never read.
            throw new Exception(string.Format("Gateway {0} not registered.", tempGatewayId));

        }

        /// <summary>
        /// Builds the reply for a packet from a known gateway and applies its side effects. The
        /// header is built first, and the switch then picks the body. Afterwards the gateway is
        /// persisted if its state changed, GatewayMessage is raised for a new packet, and the reply
        /// is encrypted if the inbound packet was encrypted.
        /// </summary>
        internal byte[] ProcessPacket(InboundPacket packet, Gateway sensorGateway)
        {
            bool saveGateway = false;
            // The header initially echoes the inbound message type. Some cases change that type
            // byte later through UpdateResponse or a page builder.
            var responseBuffer = ResponseHeader(packet);
            byte[] responseBufferWithAdditionalData = null;
            GatewayMessage gatewayMessage = new GatewayMessage();

            // A non-zero sequence equal to the last one seen from this gateway marks a
            // retransmission. Its reply is rebuilt, but its messages are not processed again and
            // no GatewayMessage is raised. Sequence 0 is never treated as a repeat.
            var isRepeatPacket = packet.Sequence != 0 && sensorGateway.LastSequence == packet.Sequence;

            if (!isRepeatPacket)
            {
                // Only a new packet moves LastSequence forward and fills the event data.
                gatewayMessage.GatewayID = (sensorGateway.GatewayID);
                gatewayMessage.Power = packet.Power;
                gatewayMessage.MessageType = packet.Response;
                // Only message types below 7 pass their message count into the event.
                if(gatewayMessage.MessageType < 7)
                    gatewayMessage.MessageCount = packet.MessageCount;
                gatewayMessage.ReceivedDate = DateTime.UtcNow;
                sensorGateway.LastSequence = packet.Sequence;
            }

            switch (packet.Response)
            {
                case (int)eGatewayMessageType.Data:       //Standard data transfer or continued data transfer
                    {
                        if (!isRepeatPacket)
                        {
                            ProcessMessages(packet, sensorGateway);
                        }

                        // While the gateway reports that more data follows, it gets a bare
                        // acknowledgement. Commands go down only with the last packet of a batch.
                        if (packet.More)
                        {
                            responseBufferWithAdditionalData = ReturnEmptyAck(responseBuffer);
                        }
                        else
                        {
                            // The reply type becomes 1, and MessageCount is reset to 0 so
                            // RetrieveMessages skips no pending commands. In a Data packet the
                            // inbound count gave the number of uploaded frames, not a number of
                            // commands to skip.
                            UpdateResponse(responseBuffer, 1);
                            packet.MessageCount = 0;
                            responseBufferWithAdditionalData = SendDownMessages(packet, sensorGateway, responseBuffer, responseBufferWithAdditionalData);

                            // Pending work has just been placed in this reply, so the flag that
                            // makes pings answer "CB" is cleared and the gateway is saved.
                            if (sensorGateway.HasUrgentTraffic)
                            {
                                sensorGateway.HasUrgentTraffic = false;
                                saveGateway = true;
                            }
                        }
                    }
                    break;
                case (int)eGatewayMessageType.Sensor_Configuration:    //Down transfer of messages via serial, but these received two-way
                    {
                        // Here the inbound MessageCount is passed through unchanged, and
                        // RetrieveMessages skips that many pending commands. A backlog larger than
                        // one reply can therefore be fetched over several requests.
                        responseBufferWithAdditionalData = SendDownMessages(packet, sensorGateway, responseBuffer, responseBufferWithAdditionalData);

                        if (sensorGateway.HasUrgentTraffic)
                        {
                            sensorGateway.HasUrgentTraffic = false;
                            saveGateway = true;
                        }
                    }
                    break;
                case (int)eGatewayMessageType.Sensor_List:
                    {
                        // MessageCount is likewise the number of sensor IDs to skip, so the list
                        // is paged in blocks of up to 200.
                        responseBufferWithAdditionalData = SensorIDList(sensorGateway, packet, responseBuffer);
                    }
                    break;
                case (int)eGatewayMessageType.Gateway_Configuration_Updated:
                    {
                        // The gateway confirmed the update, so GatewayUpdates stops pushing a
                        // configuration page.
                        sensorGateway.IsDirty = false;
                        saveGateway = true;
                        responseBufferWithAdditionalData = ReturnZeroAck(responseBuffer);
                    }
                    break;
                case (int)eGatewayMessageType.Network_Was_Reset:
                    {
                        // Clears the request so GatewayUpdates stops sending the reset command.
                        sensorGateway.SendResetNetworkRequest = false;
                        saveGateway = true;
                        responseBufferWithAdditionalData = ReturnZeroAck(responseBuffer);
                    }
                    break;
                case (int)eGatewayMessageType.FirmwareInitiateRequest:
                    {
                        // Answered with an empty acknowledgement, and the gateway is saved; no
                        // firmware state is changed here.
                        responseBufferWithAdditionalData = ReturnEmptyAck(responseBuffer);
                        saveGateway = true;
                    }
                    break;
                case (int)eGatewayMessageType.FirmwarePackage:
                    {
                        responseBufferWithAdditionalData = ReturnEmptyAck(responseBuffer);
                    }
                    break;
                case (int)eGatewayMessageType.Gateway_Configuration:
                    {
                        // The gateway is sending its current configuration page. Its fields
                        // overwrite the stored settings, and IsDirty is cleared.
                        responseBufferWithAdditionalData = SaveGatewayConfiguration(sensorGateway, responseBuffer, packet.Message, packet.Version);
                        saveGateway = true;
                    }
                    break;
                case (int)eGatewayMessageType.TracePacket:
                    {
                        responseBufferWithAdditionalData = ReturnEmptyAck(responseBuffer);
                    }
                    break;
                case (int)eGatewayMessageType.Startup_Message:
                    {
                        // Records firmware and identifiers, then renews the session keys. Version
                        // 4 and later use the elliptic-curve exchange, and older versions get a
                        // key wrapped with the pre-shared key.
                        RecordGatewayStartup(sensorGateway, packet);

                        if (packet.Version < 4)
                        {
                            responseBufferWithAdditionalData = ReturnStartupPacket(sensorGateway, responseBuffer);
                        }
                        else
                        {
                            responseBufferWithAdditionalData = ReturnStartupPacketECDHE(sensorGateway, packet, responseBuffer);
                        }
                        saveGateway = true;
                    }
                    break;
                default:
                    // Unknown types are logged and are still answered with a zero acknowledgement.
                    OnLogException(new Exception(string.Format("Unrecognized Command: {0}", packet.Response)), "SensorServer.ProcessPacket(InboundPacket packet, IGateway sensorGateway, NetworkStream clientStream, IPEndPoint clientEndPoint, UdpClient udpListener)");
                    responseBufferWithAdditionalData = ReturnZeroAck(responseBuffer);
                    break;
            }

            if (saveGateway)
                OnPersistGateway(sensorGateway);

            if (!isRepeatPacket)
            {
                OnGatewayMessage(gatewayMessage);
            }

            // Encryption must run last, because it writes fresh random bytes into header bytes 4-7
            // and the IV is built from them.
            if (packet.Security != 0)
                responseBufferWithAdditionalData = EncryptPacket(sensorGateway, responseBufferWithAdditionalData);

            return responseBufferWithAdditionalData;
        }

        /// <summary>
        /// Walks the data section after the 16-byte header and parses up to MessageCount frames.
        /// Sensor-data frames are collected and raised once as a batch through SensorMessage, while
        /// control frames act at once through ProcessMessage. An exception is logged and drops the
        /// batch collected so far.
        /// </summary>
        private void ProcessMessages(InboundPacket packet, Gateway gateway)
        {
            List<SensorMessage> sensorMessages = new List<SensorMessage>();
            try
            {
                int procMsgCount = 0;
                int index = 16;
                // Radio firmware with major version 1 selects protocol 1, and every other version
                // selects 2.
                int protocolVersion = gateway.RadioFirmwareVersion.ToVersion().Major == 1 ? 1 : 2;

                // Both limits apply: a count larger than the data stops at the end of the buffer,
                // and data beyond the count is ignored.
                while (procMsgCount < packet.MessageCount && index < packet.Message.Length)
                {
                    // A slot is used even when parsing fails, so unrecognised bytes count against
                    // MessageCount.
                    procMsgCount++;
                    MSAPI msg = ParseMessage(packet.Message, packet.GatewayID, protocolVersion, ref index);

                    //Unrecognized data
                    if (msg == null)
                    {
                        continue;
                    }

                    //Translate the NodeDesc for sensor data messages
                    if (msg.DM_NodeDesc > 65000 && (msg.Command == 85 || msg.Command == 86 || msg.Command == 87))
                    {
                        // A frame from a sensor that cannot be found is dropped rather than passed
                        // on with its raw descriptor.
                        Sensor sensor = FindSensor((uint)msg.DM_SensorID);

                        if (sensor == null)
                            continue;

                        // The application enum's numeric value replaces the descriptor, and
                        // ProcessMessage then passes it into the SensorMessage.
                        msg.DM_NodeDesc = (int)sensor.BelvadorApplication;
                    }

                    ProcessMessage(msg, sensorMessages);
                }

                // No event is raised when the packet held only control frames or no valid frame.
                if (sensorMessages.Count > 0)
                    OnSensorMessages(sensorMessages, gateway.GatewayID);
            }
            catch (Exception ex)
            {
                OnLogException(ex, "MineServer.ProcessMessages(InboundPacket packet)");
            }
        }

        /// <summary>
        /// Reads one record at index: four bytes of seconds, then a frame whose second byte is its
        /// length minus 3. After a successful parse or a CRC failure, index moves past the whole
        /// record. In every other case it moves one byte, so the caller resynchronises byte by
        /// byte.
        /// </summary>
        private MSAPI ParseMessage(byte[] buffer, long APNID, int protocolVersion, ref int index)
        {

            try
            {
                if (buffer[index + 4] == 197)        //4 bytes time + 0xC5 start byte
                {
                    // Example: a length byte of 20 gives a 23-byte frame, and the next record
                    // starts 27 bytes further on.
                    int FrameLen = Convert.ToInt32(buffer[index + 5]) + 3;

                    try
                    {
                        byte[] frame = new byte[FrameLen];
                        Array.Copy(buffer, index + 4, frame, 0, FrameLen);
                        MSAPI msg = new MSAPI(frame);

                        // A frame that fails its CRC is logged as hex and skipped whole, not byte
                        // by byte.
                        if (msg.CalcFrameCRC() != msg.FrameCRC)
                        {
                            string badFrameCommand = BitConverter.ToString(frame);
                            badFrameCommand = badFrameCommand.Replace("-", "");
                            OnLogException(new Exception("CRC failed for packet- " + badFrameCommand), "MineServer.ParseMessage(byte[] message, int StartIndex, long APNID)");
                            index = index + FrameLen + 4;
                            return null;
                        }

                        // The timestamp counts seconds from 2010-01-01 UTC, the same epoch that
                        // ResponseHeader uses.
                        uint sec = BitConverter.ToUInt32(buffer, index);
                        msg.MessageDate = new DateTime(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(sec);
                        msg.APNID = APNID;
                        msg.ProtocolVersion = protocolVersion;

                        index = index + FrameLen + 4;
                        return msg;

                    }
                    catch (Exception ex)
                    {
                        // A frame length that reaches past the buffer makes Array.Copy throw. That
                        // error, and any MSAPI error, is logged and falls through to the one-byte
                        // advance.
                        OnLogException(ex, "MineServer.ParseMessage(byte[] message, int StartIndex, long APNID) -> Inner || ");
                    }
                }
            }
            catch (Exception ex)
            {
                OnLogException(ex, string.Format("MineServer.ParseMessage(byte[] message, int StartIndex, long APNID) || Index({0}) || APNID({1}) || Message{2} || ", index, APNID, buffer.ToString()));
            }
            index = index + 1;
            return null;

        }

        /// <summary>
        /// Routes one parsed frame. Frames with bytes 197, 3 and 255 at positions 0, 1 and 3 are
        /// ignored. Commands 85 to 87 become SensorMessages in the batch, and every other command
        /// is dispatched by MSAPI to the acknowledgement handlers below.
        /// </summary>
        private void ProcessMessage(MSAPI msg, List<SensorMessage> messageList)
        {

            //Unknown data
            if (msg.frame[0] == 197 && msg.frame[1] == 3 && msg.frame[3] == 255)
            {
            }
            else
            {

                try
                {
                    //Handle sensordata
                    if (msg.Command == 85 || msg.Command == 86 || msg.Command == 87)
                    {
                        // Convert.ToUInt32 throws for a negative sensor ID, and the catch below
                        // then logs the frame in hex.
                        SensorMessage sensorMessage = new SensorMessage(Convert.ToUInt32(msg.DM_SensorID), msg.DM_NodeDesc, msg.DM_MessageDate, msg.DM_State, msg.DM_RssiInbound, msg.DM_Voltage, msg.DM_RawData);
                        // Command 87 carries an authentication credential. It is checked only when
                        // the sensor has a 32-byte SensorPrint; otherwise IsAuthenticated is left
                        // as constructed.
                        if(msg.Command == 87)
                        {
                            try
                            {
                                Sensor sensor = FindSensor(sensorMessage.SensorID);
                                if(sensor != null && sensor.SensorPrint != null && sensor.SensorPrint.Length == 32)
                                {
                                    byte[] AuthenticationMsg = msg.DM_AuthMsg;
                                    byte[] finalmsg = new byte[32 + AuthenticationMsg.Length];
                                    Array.Copy(sensor.SensorPrint, 0, finalmsg, 0, 32);
                                    Array.Copy(AuthenticationMsg, 0, finalmsg, 32, AuthenticationMsg.Length);

                                    // Uses BouncyCastle's SHA3-256 over the 32-byte print followed
                                    // by the authentication bytes. The first four hash bytes, read
                                    // with BitConverter, must equal DM_AuthCred.
                                    Sha3Digest sha = new Sha3Digest(256);
                                    sha.BlockUpdate(finalmsg, 0, finalmsg.Length);
                                    byte[] hashedMsg = new byte[32];
                                    sha.DoFinal(hashedMsg, 0);
                                    sensorMessage.IsAuthenticated = (msg.DM_AuthCred == BitConverter.ToUInt32(hashedMsg,0));
                                }
                            }
                            catch(Exception ex)
                            {
                                // A failed check is logged, and the message is still added to the
                                // batch.
                                OnLogException(new Exception(string.Format("MineServerInternal.ProcessMessage FailedAuthentication SensorID: {0}", msg.DM_SensorID),ex),"MineServer.ProcessMessage(MSAPI msg)");
                            }
                        }                            
                        messageList.Add(sensorMessage);
                    }
                    else     //Handle control messages
                    {
                        // The handlers are attached only for this RX_SHandler call and detached
                        // afterwards, so they fire only while this frame is processed. Removing
                        // them with new delegates works because delegates compare by target and
                        // method.
                        msg.WriteDataAck += new EventHandler<WriteConfigEventArgs>(HandleWriteDataAck);
                        msg.ReadDataAck += new EventHandler<ReadConfigEventArgs>(HandleReadDataAck);
                        msg.ACTLAck += new EventHandler<ActionCtrlEventArgs>(HandleActionControlAck);
                        msg.ParentMsg += new EventHandler<ParentMessageEventArgs>(HandleParentMessage);
                        msg.SensorStatus += new EventHandler<SensorStatusEventArgs>(HandleSensorStatus);

                        msg.RX_SHandler();

                        msg.WriteDataAck -= new EventHandler<WriteConfigEventArgs>(HandleWriteDataAck);
                        msg.ReadDataAck -= new EventHandler<ReadConfigEventArgs>(HandleReadDataAck);
                        msg.ACTLAck -= new EventHandler<ActionCtrlEventArgs>(HandleActionControlAck);
                        msg.ParentMsg -= new EventHandler<ParentMessageEventArgs>(HandleParentMessage);
                        msg.SensorStatus -= new EventHandler<SensorStatusEventArgs>(HandleSensorStatus);
                    }

                }
                catch (Exception ex)
                {
                    // When a frame exists, it is logged as hex without dashes.
                    if (msg == null || msg.frame == null)
                    {
                        OnLogException(new Exception("MSG is NULL", ex), "MineServer.ProcessMessage(MSAPI msg)");
                    }
                    else
                    {
                        string s = string.Format("MSG Frame: {0}", BitConverter.ToString(msg.frame).Replace("-", string.Empty));
                        OnLogException(new Exception(s, ex), "MineServer.ProcessMessage(MSAPI msg)");
                    }

                }
            }
        }


        /// <summary>
        /// Clears the dirty flag of the acknowledged section so RetrieveMessages stops resending
        /// it, then asks the host to persist the sensor. Other section values change no flag but
        /// still persist.
        /// </summary>
        private void HandleWriteDataAck(object sender, WriteConfigEventArgs e)
        {
            Sensor sensor = FindSensor(Convert.ToUInt32(e.SensorID));
            switch ((eConfigSection)e.ConfigSection)
            {
                case eConfigSection.General_1:
                    sensor.GeneralConfigDirty = false;
                    break;
                case eConfigSection.General_2:
                    sensor.GeneralConfig2Dirty = false;
                    break;
                case eConfigSection.Profile_1:
                    sensor.ProfileConfigDirty = false;
                    break;
                case eConfigSection.Profile_2:
                    sensor.ProfileConfig2Dirty = false;
                    break;
                default:
                    break;
            }

            OnPersistSensor(sensor);
        }

        /// <summary>
        /// Stores the configuration the sensor reported for one section, then persists the sensor.
        /// </summary>
        private void HandleReadDataAck(object sender, ReadConfigEventArgs e)
        {
            Sensor sensor = FindSensor(Convert.ToUInt32(e.SensorID));

            sensor.FillConfig((eConfigSection)e.ConfigSection, e.Data);

            OnPersistSensor(sensor);
        }

        /// <summary>
        /// An acknowledgement carries one ID that may belong to a gateway or a sensor. The gateway
        /// is tried first; only when no gateway matches does the sensor's oldest queued command get
        /// removed.
        /// </summary>
        private void HandleActionControlAck(object sender, ActionCtrlEventArgs e)
        {
            if (ProcessActionCommandResponses)
            {
                OnActionCommandResponse(e);
                return;
            }
            Gateway gateway = FindGateway(Convert.ToUInt32(e.SID));
            if (gateway != null)
            {
                gateway.PendingActionControlCommand = false;
                OnPersistGateway(gateway);
                return;
            }

            Sensor sensor = FindSensor(Convert.ToUInt32(e.SID));
            // Removing index 0 treats the queue as first-in first-out, which is the order in which
            // RetrieveMessages sends the frames.
            sensor.PendingActionControlCommand = false;

            if (sensor.ActionControlCommands.Count > 0)
                sensor.ActionControlCommands.RemoveAt(0);

            sensor.ActionControlCommandIsUrgent = false;
            OnPersistSensor(sensor);
        }

        private void HandleParentMessage(object sender, ParentMessageEventArgs e)
        {
            uint sender_sid = (uint)e.SensorID;
            uint parent_id = (uint)e.ParentID;
            string subVersion = "";
            byte[] payload = e.Payload;

            if (payload.Length == 4)
            {
                subVersion = string.Format("{0}.{1}.{2}.{3}", payload[0], payload[1], payload[2], payload[3]);
            }

            if (payload.Length >= 12)
            {
                subVersion = string.Format("{0}.{1}.{2}.{3}", BitConverter.ToUInt16(payload, 4), BitConverter.ToUInt16(payload, 6), BitConverter.ToUInt16(payload, 8), BitConverter.ToUInt16(payload, 10));
            }

            // A sender equal to its parent is the gateway itself. Its radio firmware string is
            // what ProcessMessages and SensorIDList read later.
            if (sender_sid != parent_id)
            {
                Sensor sensor = FindSensor(sender_sid);

                if (sensor != null)
                {
                    sensor.FirmwareVersion = subVersion;
                }
            }
            else
            {
                Gateway gateway = FindGateway(sender_sid);

                if (gateway != null)
                {
                    gateway.RadioFirmwareVersion = subVersion;
                }
            }
        }

        /// <summary>
        /// Only the unknown-sensor status is acted on; it raises UnknownSensor with the type the
        /// sensor reported.
        /// </summary>
        private void HandleSensorStatus(object sender, SensorStatusEventArgs e)
        {
            if (e.Status == (int)MSAPI.StatusTypes.UnknownSensor)
            {
                OnUnknownSensor(Convert.ToUInt32(e.ID), (eSensorApplication)e.SensorType);
            }
        }

        /// <summary>
        /// Encrypts everything after the first ten bytes of a reply. The data is padded with random
        /// bytes to a multiple of 16, with at least two padding bytes. Example: a 26-byte reply has
        /// 16 bytes to encrypt and gets 16 bytes of padding. A 25-byte reply has 15 bytes, and one
        /// padding byte would be too few, so 17 are used and 32 bytes are encrypted. On failure the
        /// unencrypted reply is returned.
        /// </summary>
        internal byte[] EncryptPacket(Gateway sensorGateway, byte[] responseBuffer)
        {
            try
            {
                //Append padding
                byte[] paddingBuffer = new byte[16 - ((responseBuffer.Length - 10) % 16)];
                // One or zero padding bytes cannot hold the two-byte length, so a whole extra
                // block is added.
                if (paddingBuffer.Length < 2) paddingBuffer = new byte[paddingBuffer.Length + 16];

                // One generator supplies both the padding and the four-byte nonce.
                System.Security.Cryptography.RandomNumberGenerator r = System.Security.Cryptography.RandomNumberGenerator.Create();
                r.GetBytes(paddingBuffer);
                // The last two padding bytes hold the full reply length, including the ten clear
                // bytes, and DecryptPacket uses it to cut the padding off.
                Array.Copy(BitConverter.GetBytes(Convert.ToInt16(responseBuffer.Length)), 0, paddingBuffer, paddingBuffer.Length - 2, 2);

                byte[] data = new byte[responseBuffer.Length + paddingBuffer.Length - 10];
                Array.Copy(responseBuffer, 10, data, 0, responseBuffer.Length - 10);
                Array.Copy(paddingBuffer, 0, data, responseBuffer.Length - 10, paddingBuffer.Length);

                // The gateway's stored IV array is changed in place. Its last four bytes become a
                // random nonce, which is also written into reply bytes 4-7 so the gateway can
                // rebuild the same IV.
                byte[] iv = sensorGateway.EncryptionIV;
                byte[] randomBytes = new byte[4];
                r.GetBytes(randomBytes);
                Array.Copy(randomBytes, 0, iv, 12, 4);
                Array.Copy(randomBytes, 0, responseBuffer, 4, 4);

                byte[] encryptedData = GW_Encryption.Encrypt128(data, sensorGateway.EncryptionKey, iv);

                byte[] finalBuffer = new byte[encryptedData.Length + 10];
                Array.Copy(responseBuffer, finalBuffer, 10);
                Array.Copy(encryptedData, 0, finalBuffer, 10, encryptedData.Length);

                return finalBuffer;
            }
            catch (Exception ex)
            {
                OnLogException(ex, "TCPServer.EncryptPacket(Gateway sensorGateway, byte[] responseBuffer)");
                return responseBuffer;
            }
        }

        /// <summary>
        /// Reverses EncryptPacket for an inbound packet. Bytes 10 onward are decrypted, the
        /// trailing two-byte length decides how much is kept, and the ten clear bytes are copied
        /// back in front, so the result has the layout of an unencrypted packet. Errors are logged
        /// and rethrown, and ProcessBytes treats them as a failed check.
        /// </summary>
        internal byte[] DecryptPacket(Gateway sensorGateway, byte[] originalPacket)
        {
            try
            {
                //make sure we have an ecryption key
                if (sensorGateway.EncryptionIV == null)
                    throw new Exception(string.Format("Gateway ID {0} needs its encryption key refreshed", sensorGateway.GatewayID));

                // Packet bytes 4-7 overwrite the last four bytes of the gateway's stored IV array
                // itself, and EncryptPacket changes the same array.
                byte[] iv = sensorGateway.EncryptionIV;
                Array.Copy(originalPacket, 4, iv, 12, 4);

                byte[] encryptedData = new byte[originalPacket.Length - 10];
                Array.Copy(originalPacket, 10, encryptedData, 0, encryptedData.Length);

                byte[] decryptedData = GW_Encryption.Decrypt128(encryptedData, sensorGateway.EncryptionKey, iv);

                // Example: a 32-byte decrypted block ending in the length 25 yields a 25-byte
                // packet, made of the 10 clear bytes and 15 decrypted bytes.
                Int16 finalLength = BitConverter.ToInt16(decryptedData, decryptedData.Length - 2);

                byte[] finalPacket = new byte[finalLength];
                Array.Copy(originalPacket, 0, finalPacket, 0, 10);
                Array.Copy(decryptedData, 0, finalPacket, 10, finalLength - 10);

                return finalPacket;
            }
            catch (Exception ex)
            {
                OnLogException(ex, string.Format("TCPServer.DecryptPacket(Gateway sensorGateway, byte[] originalPacket) GatewayID: {0} - ", sensorGateway.GatewayID));
                throw ex;
            }
        }

        /// <summary>
        /// TCP variant. When the gateway's last failure reply is more than 60 minutes old, a
        /// startup reply with fresh keys is written straight to the stream and the time is
        /// recorded. Otherwise nothing is sent and false is returned.
        /// </summary>
        internal bool resetDataAck(Gateway SensorGateway, InboundPacket Packet, System.Net.Sockets.NetworkStream clientStream)
        {
            if (SensorGateway.DecryptFailureDate.AddMinutes(60) < DateTime.UtcNow)
            {
                // The packet is rewritten as a startup message with security 0, so ResponseHeader
                // produces an unencrypted startup header.
                Packet.Response = (int)eGatewayMessageType.Startup_Message;
                Packet.Security = 0;
                byte[] message = ReturnStartupPacket(SensorGateway, ResponseHeader(Packet));
                clientStream.Write(message, 0, message.Length);
                clientStream.Flush();
                SensorGateway.DecryptFailureDate = DateTime.UtcNow;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// UDP variant. It sends the same reply with SendTo, but allows it once a minute instead of
        /// once an hour.
        /// </summary>
        internal bool resetDataAck(Gateway SensorGateway, InboundPacket Packet, UdpClient udpListener, IPEndPoint clientEndPoint)
        {
            if (SensorGateway.DecryptFailureDate.AddMinutes(1) < DateTime.UtcNow)
            {
                Packet.Response = (int)eGatewayMessageType.Startup_Message;
                Packet.Security = 0;
                Byte[] message = ReturnStartupPacket(SensorGateway, ResponseHeader(Packet));
                udpListener.Client.SendTo(message, clientEndPoint);
                SensorGateway.DecryptFailureDate = DateTime.UtcNow;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Variant used by ProcessBytes. It returns the startup reply for the caller to send, or
        /// null within 60 minutes of the previous one.
        /// </summary>
        internal byte[] resetDataAck(Gateway SensorGateway, InboundPacket Packet)
        {
            if (SensorGateway.DecryptFailureDate.AddMinutes(60) < DateTime.UtcNow)
            {
                Packet.Response = (int)eGatewayMessageType.Startup_Message;
                Packet.Security = 0;
                Byte[] message = ReturnStartupPacket(SensorGateway, ResponseHeader(Packet));
                SensorGateway.DecryptFailureDate = DateTime.UtcNow;
                return message;
            }
            else
                return null;
        }

        /// <summary>
        /// Pending gateway-level updates take priority. A configuration page or a reset command is
        /// returned on its own, and queued sensor commands are sent only when neither is pending.
        /// </summary>
        private byte[] SendDownMessages(InboundPacket packet, Gateway sensorGateway, byte[] Header, byte[] ResponseBuffer)
        {
            ResponseBuffer = GatewayUpdates(sensorGateway, Header, packet.Security);

            if (ResponseBuffer == null)
                ResponseBuffer = RetrieveMessages(sensorGateway, packet, Header);

            return ResponseBuffer;
        }

        /// <summary>
        /// Configuration wins over a reset when both are pending. Null means neither is pending,
        /// and the caller then falls back to command frames.
        /// </summary>
        private byte[] GatewayUpdates(Gateway gateway, byte[] header, long security)
        {
            if (gateway.IsDirty)
            {
                return GetGatewayConfiguration(gateway, header);
            }
            if (gateway.SendResetNetworkRequest)
            {
                return GetNetworkResetCommand(header);
            }
            return null;
        }

        /// <summary>
        /// Sets the reply type to 4 in the caller's header array itself, then appends a zero count.
        /// Byte 15, the status byte, is 0.
        /// </summary>
        private byte[] GetNetworkResetCommand(byte[] header)
        {
            header[14] = 4;

            byte[] Packet = new byte[header.Length + 2];
            Array.Copy(header, 0, Packet, 0, header.Length);

            Packet[15] = 0;

            return Packet;
        }

        /// <summary>
        /// Builds a type-3 reply: the header, a zero count field and a 512-byte configuration page.
        /// The page starts filled with 0xFF, so every field left unwritten keeps that value. Each
        /// gateway type writes its fields at its own offsets, which SaveGatewayConfiguration reads
        /// back from the same places. Intervals stored in minutes are sent as seconds, so a
        /// ReportInterval of 2.5 becomes 150.
        /// </summary>
        private byte[] GetGatewayConfiguration(Gateway gateway, byte[] header)
        {
            // The header array is changed in place, so the caller's copy also carries type 3.
            header[14] = 3;

            byte[] Packet;
            // A dotted IP becomes four bytes plus a 0, and anything else becomes a NUL-terminated
            // ASCII name; ParseIP has the details.
            byte[] ServerHostAddress = ParseIP(gateway.ServerHostAddress);
            byte[] hostAddress;

            switch (gateway.GatewayType)
            {
                case eGatewayType.eGateway:
                case eGatewayType.SensusCollector:
                // Types without a case of their own, including unknown values, use this layout.
                default:
                    {
                        Packet = new byte[header.Length + 2 + 512];

                        Array.Copy(header, 0, Packet, 0, header.Length);

                        for (int i = 0; i < 512; i++)
                        {
                            //eGateway config has 256 reserved bytes or 2-block page
                            Packet[header.Length + 2 + i] = 0xFF;
                        }

                        Array.Copy(BitConverter.GetBytes(uint.MaxValue), 0, Packet, header.Length + 2 + 4, 4);//capabilities
                        Array.Copy(BitConverter.GetBytes(ushort.MaxValue), 0, Packet, header.Length + 2 + 8, 2);//config version

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.ObserveAware)), 0, Packet, header.Length + 2 + 36, 2);

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.ReportInterval * 60)), 0, Packet, header.Length + 2 + 12, 4);                               // always Seconds upon arrival
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.NetworkListInterval * 60)), 0, Packet, header.Length + 2 + 32, 4);

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, header.Length + 2 + 10, 2);

                        // The host goes at page offset 256. For an IP, the 0 that follows its four
                        // bytes is what SaveGatewayConfiguration looks for at offset 260 to tell
                        // an IP from a name.
                        Array.Copy(ServerHostAddress, 0, Packet, header.Length + 2 + 256, ServerHostAddress.Length);
                        break;
                    }
                // This layout packs the intervals, flag, port and host address at the start of the
                // page and has no capability or version fields.
                case eGatewayType.SensusCollector2:
                    {
                        Packet = new byte[header.Length + 2 + 512];

                        Array.Copy(header, 0, Packet, 0, header.Length);

                        for (int i = 0; i < 512; i++)
                        {
                            Packet[header.Length + 2 + i] = 0xFF;
                        }

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.ReportInterval * 60)), 0, Packet, header.Length + 2, 4);
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.NetworkListInterval * 60)), 0, Packet, header.Length + 2 + 4, 4);
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.ObserveAware)), 0, Packet, header.Length + 2 + 8, 2);
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, header.Length + 2 + 10, 2);

                        Array.Copy(ServerHostAddress, 0, Packet, header.Length + 2 + 12, ServerHostAddress.Length);
                        break;
                    }
                // Besides the server settings, this layout carries the gateway's IP, subnet, DNS
                // and router addresses and a set of fixed numeric values. It writes the host
                // address twice, at offsets 256 and 384.
                case eGatewayType.eGatewayGPRS:
                    {
                        Packet = new byte[header.Length + 2 + 512];

                        Array.Copy(header, 0, Packet, 0, header.Length);

                        for (int i = 0; i < 512; i++)
                        {
                            //eGateway config has 256 reserved bytes or 2-block page
                            Packet[header.Length + 2 + i] = 0xFF;
                        }

                        Array.Copy(BitConverter.GetBytes(uint.MaxValue), 0, Packet, header.Length + 2 + 4, 4);   // Capabilities
                        Array.Copy(BitConverter.GetBytes(ushort.MaxValue), 0, Packet, header.Length + 2 + 8, 2);   // Config version

                        // Only the first four bytes of ParseIP's result fit each slot; an empty
                        // value gives 255.255.255.255.
                        Array.Copy(ParseIP(gateway.GatewayIP), 0, Packet, header.Length + 2 + 12, 4); //GW IP
                        Array.Copy(ParseIP(gateway.GatewaySubnet), 0, Packet, header.Length + 2 + 16, 4); //GW Subnet
                        Array.Copy(ParseIP(gateway.GatewayDNS), 0, Packet, header.Length + 2 + 20, 4); //GW DNS
                        Array.Copy(ParseIP(gateway.SecondaryDNS), 0, Packet, header.Length + 2 + 24, 4); //Secondary DNS
                        Array.Copy(ParseIP(gateway.DefaultRouterIP), 0, Packet, header.Length + 2 + 28, 4); //Default router

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(43200)), 0, Packet, header.Length + 2 + 32, 4); //DHCP lease time
                        Packet[header.Length + 2 + 36] = Convert.ToByte(1);    // DHCP ACTIVE = 1
                        Packet[header.Length + 2 + 37] = Convert.ToByte(0);    // HELD Packet
                        Packet[header.Length + 2 + 38] = Convert.ToByte(0);    //TIMEZONE
                        Packet[header.Length + 2 + 39] = 0;

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(30 * 2)), 0, Packet, header.Length + 2 + 40, 2);    //ip_ttl
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(3500)), 0, Packet, header.Length + 2 + 42, 2);    //ip_gm_ttl
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(300)), 0, Packet, header.Length + 2 + 44, 2);    //ip_fragment_recv_ttl_ms
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(502)), 0, Packet, header.Length + 2 + 46, 2);    //ip_tcp_auto_reconnect_ms

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(161)), 0, Packet, header.Length + 2 + 64, 2);    //snmp_modbus_port

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(161)), 0, Packet, header.Length + 2 + 66, 2);    //snmp_udp_port
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(161)), 0, Packet, header.Length + 2 + 68, 2);    //snmp_trap_port
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(161)), 0, Packet, header.Length + 2 + 70, 2);    //snmp_lexel5_port

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(0)), 0, Packet, header.Length + 2 + 72, 2);    //snmp_protocol
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(0)), 0, Packet, header.Length + 2 + 74, 2);    //snmp_version
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(0)), 0, Packet, header.Length + 2 + 76, 2);    //snmp_trap_enable
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(0)), 0, Packet, header.Length + 2 + 78, 2);    //snmp_auth_enable

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.ReportInterval * 60)), 0, Packet, header.Length + 2 + 80, 4);    // always Seconds upon arrival
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.NetworkListInterval * 60)), 0, Packet, header.Length + 2 + 84, 4);
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.ObserveAware)), 0, Packet, header.Length + 2 + 88, 2);
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, header.Length + 2 + 90, 2);
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, header.Length + 2 + 92, 2);
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.AutoConfigTime)), 0, Packet, header.Length + 2 + 112, 2);

                        // PollInterval is sent as 16-bit seconds. Above about 1092 minutes,
                        // Convert.ToUInt16 overflows and throws.
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.PollInterval * 60)), 0, Packet, header.Length + 2 + 94, 2);
                        // A key that IsSecurityKeyValid rejects is not written, and its 16 bytes
                        // keep 0xFF.
                        if (IsSecurityKeyValid(gateway.PreSharedKey))
                        {
                            Array.Copy(gateway.PreSharedKey, 0, Packet, header.Length + 2 + 96, 16);
                        }

                        Array.Copy(ServerHostAddress, 0, Packet, header.Length + 2 + 256, ServerHostAddress.Length);
                        Array.Copy(ServerHostAddress, 0, Packet, header.Length + 2 + 384, ServerHostAddress.Length);
                        break;
                    }
                // Same page shape with the fields packed lower. The host address is written at
                // offsets 64 and 256, but SaveGatewayConfiguration reads it back only from 64.
                case eGatewayType.AMG001:
                    {
                        Packet = new byte[header.Length + 2 + 512];

                        Array.Copy(header, 0, Packet, 0, header.Length);

                        for (int i = 0; i < 512; i++)
                        {
                            //eGateway config has 256 reserved bytes or 2-block page
                            Packet[header.Length + 2 + i] = 0xFF;
                        }

                        Array.Copy(BitConverter.GetBytes(uint.MaxValue), 0, Packet, header.Length + 2 + 4, 4);        // Capabilities
                        Array.Copy(BitConverter.GetBytes(ushort.MaxValue), 0, Packet, header.Length + 2 + 8, 2);     // Config version

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.ObserveAware)), 0, Packet, header.Length + 2 + 10, 2);

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.ReportInterval * 60)), 0, Packet, header.Length + 2 + 12, 4);                        // always Seconds upon arrival
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.NetworkListInterval * 60)), 0, Packet, header.Length + 2 + 16, 4);

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, header.Length + 2 + 20, 2);
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, header.Length + 2 + 22, 2);

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.PollInterval * 60)), 0, Packet, header.Length + 2 + 34, 2);
                        if (IsSecurityKeyValid(gateway.PreSharedKey))
                        {
                            Array.Copy(gateway.PreSharedKey, 0, Packet, header.Length + 2 + 36, 16);
                        }
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.AutoConfigTime)), 0, Packet, header.Length + 2 + 52, 2);
                        Array.Copy(ServerHostAddress, 0, Packet, header.Length + 2 + 64, ServerHostAddress.Length);
                        Array.Copy(ServerHostAddress, 0, Packet, header.Length + 2 + 256, ServerHostAddress.Length);
                        break;
                    }
                // This cellular layout adds a GPS report interval, two DNS addresses and three
                // NUL-terminated strings starting at offsets 64, 128 and 192. The host address
                // goes to offsets 384 and 448.
                case eGatewayType.ETL001:
                case eGatewayType.ETL002:
                    {
                        Packet = new byte[header.Length + 2 + 512];

                        Array.Copy(header, 0, Packet, 0, header.Length);

                        for (int i = 0; i < 512; i++)
                        {
                            //eGateway config has 256 reserved bytes or 2-block page
                            Packet[header.Length + 2 + i] = 0xFF;
                        }

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.ObserveAware)), 0, Packet, header.Length + 2 + 10, 2);

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.ReportInterval * 60)), 0, Packet, header.Length + 2 + 12, 4);    //Seconds
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.NetworkListInterval * 60)), 0, Packet, header.Length + 2 + 16, 4);    //Seconds

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, header.Length + 2 + 20, 2);
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, header.Length + 2 + 22, 2);

                        // Here the GPS interval is converted to seconds, unlike on the ELTE001 and
                        // LTE001 pages.
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.GPSReportInterval * 60)), 0, Packet, header.Length + 2 + 28, 4);    // always Seconds upon arrival

                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.PollInterval * 60)), 0, Packet, header.Length + 2 + 34, 2);
                        if (IsSecurityKeyValid(gateway.PreSharedKey))
                        {
                            Array.Copy(gateway.PreSharedKey, 0, Packet, header.Length + 2 + 36, 16);
                        }
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.AutoConfigTime)), 0, Packet, header.Length + 2 + 52, 2);

                        hostAddress = ParseIP(gateway.GatewayDNS);
                        Array.Copy(hostAddress, 0, Packet, header.Length + 2 + 56, 4);

                        hostAddress = ParseIP(gateway.SecondaryDNS);
                        Array.Copy(hostAddress, 0, Packet, header.Length + 2 + 60, 4);

                        hostAddress = NullTermString(gateway.CellAPNName);
                        Array.Copy(hostAddress, 0, Packet, header.Length + 2 + 64, hostAddress.Length);

                        hostAddress = NullTermString(gateway.Username);
                        Array.Copy(hostAddress, 0, Packet, header.Length + 2 + 128, hostAddress.Length);

                        hostAddress = NullTermString(gateway.Password);
                        Array.Copy(hostAddress, 0, Packet, header.Length + 2 + 192, hostAddress.Length);

                        Array.Copy(ServerHostAddress, 0, Packet, header.Length + 2 + 384, ServerHostAddress.Length);
                        Array.Copy(ServerHostAddress, 0, Packet, header.Length + 2 + 448, ServerHostAddress.Length);
                        break;
                    }
                case eGatewayType.ELTE001:
                    {
                        // These types build their own page, and their builders throw when a string
                        // exceeds its 32-byte field.
                        Packet = GetELTEGatewayConfig(gateway, header);
                        break;
                    }
                case eGatewayType.LTE001:
                    {
                        Packet = GetLTEGatewayConfig(gateway, header);
                        break;
                    }
                case eGatewayType.MT001E:
                case eGatewayType.MT004E:
                    {
                        Packet = GetEGW4GatewayConfig(gateway, header);
                        break;
                    }
            }

            //Response Status
            Packet[15] = 0;

            return Packet;
        }

        /// <summary>
        /// ELTE001 page: network addresses, timings, port and flag, a host address at offset 44 and
        /// an APN name at 182. The GPS interval is written as stored, without the
        /// minutes-to-seconds conversion. A string that is too long throws, and the exception
        /// travels up to ProcessBytes, which logs it.
        /// </summary>
        private byte[] GetELTEGatewayConfig(Gateway gateway, byte[] header)
        {
            byte[] ServerHostAddress = ParseIP(gateway.ServerHostAddress);
            byte[] Packet = new byte[header.Length + 2 + 512];
            Array.Copy(header, 0, Packet, 0, header.Length);
            int pageStart = header.Length + 2;
            for (int i = 0; i < 512; i++)
            {
                Packet[pageStart + i] = byte.MaxValue;
            }
            Array.Copy(ParseIP(gateway.GatewayIP), 0, Packet, pageStart + 12, 4);
            Array.Copy(ParseIP(gateway.GatewaySubnet), 0, Packet, pageStart + 16, 4);
            Array.Copy(ParseIP(gateway.GatewayDNS), 0, Packet, pageStart + 20, 4);
            Array.Copy(ParseIP(gateway.DefaultRouterIP), 0, Packet, pageStart + 24, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.PollInterval * 60.0)), 0, Packet, pageStart + 30, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.ReportInterval * 60.0)), 0, Packet, pageStart + 32, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.NetworkListInterval * 60.0)), 0, Packet, pageStart + 36, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, pageStart + 40, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.ObserveAware)), 0, Packet, pageStart + 42, 2);
            // The length includes the terminating 0, so an IP, at five bytes, always passes and a
            // name may hold at most 31 characters.
            if (ServerHostAddress.Length > 32)
            {
                throw new Exception("HostAddress for gateway: " + gateway.GatewayID + " is too long: " + ServerHostAddress.Length);
            }
            Array.Copy(ServerHostAddress, 0, Packet, pageStart + 44, ServerHostAddress.Length);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.GPSReportInterval)), 0, Packet, pageStart + 170, 4);
            byte[] cellAPNName = NullTermString(gateway.CellAPNName);
            if (cellAPNName.Length > 32)
            {
                throw new Exception("CellAPNName for gateway: " + gateway.GatewayID + " is too long: " + cellAPNName.Length);
            }
            Array.Copy(cellAPNName, 0, Packet, pageStart + 182, cellAPNName.Length);
            return Packet;
        }

        /// <summary>
        /// LTE001 page: GPS interval at offset 12, a server-error flag byte at 17, timings, port, a
        /// host address at 32 and an APN name at 64. Each string is limited to 32 bytes, terminator
        /// included.
        /// </summary>
        private byte[] GetLTEGatewayConfig(Gateway gateway, byte[] header)
        {
            byte[] ServerHostAddress = ParseIP(gateway.ServerHostAddress);
            byte[] Packet = new byte[header.Length + 2 + 512];
            Array.Copy(header, 0, Packet, 0, header.Length);
            int pageStart = header.Length + 2;
            for (int i = 0; i < 512; i++)
            {
                Packet[pageStart + i] = byte.MaxValue;
            }
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.GPSReportInterval)), 0, Packet, pageStart + 12, 4);
            Packet[pageStart + 17] = (byte)(gateway.DisableNetworkOnServerError ? 1 : 0);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.PollInterval * 60.0)), 0, Packet, pageStart + 18, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.ReportInterval * 60.0)), 0, Packet, pageStart + 20, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.NetworkListInterval * 60.0)), 0, Packet, pageStart + 24, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.ObserveAware)), 0, Packet, pageStart + 28, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, pageStart + 30, 2);
            if (ServerHostAddress.Length > 32)
            {
                throw new Exception("HostAddress for gateway: " + gateway.GatewayID + " is too long: " + ServerHostAddress.Length);
            }
            Array.Copy(ServerHostAddress, 0, Packet, pageStart + 32, ServerHostAddress.Length);
            byte[] cellAPNName = NullTermString(gateway.CellAPNName);
            if (cellAPNName.Length > 32)
            {
                throw new Exception("CellAPNName for gateway: " + gateway.GatewayID + " is too long: " + cellAPNName.Length);
            }
            Array.Copy(cellAPNName, 0, Packet, pageStart + 64, cellAPNName.Length);
            return Packet;
        }

        private byte[] GetEGW4GatewayConfig(Gateway gateway, byte[] header)
        {
            byte[] ServerHostAddress = NullTermString(gateway.ServerHostAddress);
            byte[] Packet = new byte[header.Length + 2 + 512];
            Array.Copy(header, 0, Packet, 0, header.Length);
            int pageStart = header.Length + 2;
            for (int i = 0; i < 512; i++)
            {
                Packet[pageStart + i] = byte.MaxValue;
            }
            Array.Copy(ParseIP(gateway.GatewayIP), 0, Packet, pageStart + 12, 4);
            Array.Copy(ParseIP(gateway.GatewaySubnet), 0, Packet, pageStart + 16, 4);
            Array.Copy(ParseIP(gateway.GatewayDNS), 0, Packet, pageStart + 20, 4);
            Array.Copy(ParseIP(gateway.DefaultRouterIP), 0, Packet, pageStart + 24, 4);
            Packet[pageStart + 28] = 1;    // DHCP active
            Packet[pageStart + 29] = (byte)(gateway.DisableNetworkOnServerError ? 1 : 0);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.PollInterval * 60.0)), 0, Packet, pageStart + 30, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.ReportInterval * 60.0)), 0, Packet, pageStart + 32, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(gateway.NetworkListInterval * 60.0)), 0, Packet, pageStart + 36, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.Port)), 0, Packet, pageStart + 40, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.ObserveAware)), 0, Packet, pageStart + 42, 2);
            if (ServerHostAddress.Length > 32)
            {
                throw new Exception("HostAddress for gateway: " + gateway.GatewayID + " is too long: " + ServerHostAddress.Length);
            }
            Array.Copy(ServerHostAddress, 0, Packet, pageStart + 44, ServerHostAddress.Length);
            Array.Copy(ParseIP(string.Empty), 0, Packet, pageStart + 76, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(30 * 60)), 0, Packet, pageStart + 80, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(0 * 1000)), 0, Packet, pageStart + 82, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(0)), 0, Packet, pageStart + 84, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(502)), 0, Packet, pageStart + 86, 2);
            Array.Copy(ParseIP(string.Empty), 0, Packet, pageStart + 88, 4);
            Packet[pageStart + 92] = 0;
            Packet[pageStart + 93] = 0;
            Packet[pageStart + 94] = 0;
            Packet[pageStart + 95] = 0;
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(161)), 0, Packet, pageStart + 96, 2);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(161 + 1)), 0, Packet, pageStart + 98, 2);
            // The fixed community string is checked against its 32-byte field like the
            // configurable strings are.
            byte[] communityString = NullTermString("public");
            if (communityString.Length > 32)
            {
                throw new Exception("CommunityString for gateway: " + gateway.GatewayID + " is too long: " + communityString.Length);
            }
            Array.Copy(communityString, 0, Packet, pageStart + 100, communityString.Length);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(gateway.SingleQueueExpiration)), 0, Packet, pageStart + 132, 2);
            Array.Copy(ParseIP(string.Empty), 0, Packet, pageStart + 134, 4);
            byte[] trapHost = NullTermString(string.Empty);
            if (trapHost.Length > 32)
            {
                throw new Exception("SNMP trap host for gateway: " + gateway.GatewayID + " is too long: " + trapHost.Length);
            }
            Array.Copy(trapHost, 0, Packet, pageStart + 138, trapHost.Length);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(168)), 0, Packet, pageStart + 506, 2);
            return Packet;
        }


        /// <summary>
        /// Collects command frames for all of a gateway's sensors into one reply. An optional
        /// gateway autoconfiguration command comes first. Each sensor then contributes its dirty
        /// configuration sections in a fixed order and its queued action commands. Every candidate
        /// is numbered and the first MessageCount are skipped, so repeated requests with a growing
        /// count page through the backlog.
        /// </summary>
        private byte[] RetrieveMessages(Gateway gateway, InboundPacket packet, byte[] header)
        {
            using (MemoryStream commandBuffer = new MemoryStream())
            {

                bool commandBufferTooLarge = false;
                int addedCommandCount = 0;
                int offset = 0;
                // Limit on the total frame bytes in one reply. A frame that would cross it is not
                // added, and the status byte then shows the list was cut short.
                int maxFramesLength = 960;

                List<Sensor> sensors = FindSensorsByGateway(gateway.GatewayID);
                if (sensors == null)
                {
                    sensors = new List<Sensor>();
                }

                // When the gateway reports a pending action command, the autoconfiguration frame
                // is added regardless of the skip count and the size limit, and it takes no
                // number.
                if (gateway.getPendingActionControlCommand())
                {
                    byte[] AutoconfigCommand = Gateway.getAutoConfigCommand(gateway.GatewayID,gateway.AutoConfigCommandTime);
                    MSAPI msg=  new MSAPI(AutoconfigCommand, 0);
                    Console.WriteLine("adding autoconfigcommand " + AutoconfigCommand?.ToString());
                    addedCommandCount++;
                    commandBuffer.Write(msg.frame, 0, msg.frame.Length);
                }

                foreach (Sensor sensor in sensors)
                {
                    // Each dirty section is one candidate. HandleWriteDataAck clears the flag once
                    // the sensor acknowledges, so until then the section is resent in every reply.
                    if (sensor.GeneralConfigDirty)
                    {
                        offset++;
                        // Example: with MessageCount 3, sensor A with General_1 and Profile_1
                        // dirty takes numbers 1 and 2. Sensor B's two pending commands take 3 and
                        // 4, and only the fourth candidate is sent.
                        if (offset > packet.MessageCount)
                        {
                            
                            MSAPI msg = new MSAPI(sensor.ConfigSection(eConfigSection.General_1), 0);

                            if (commandBuffer.Length + msg.frame.Length > maxFramesLength)
                            {
                                commandBufferTooLarge = true;
                                // This break leaves the loop over sensors, so no later sensor is
                                // considered.
                                break;
                            }

                            addedCommandCount++;
                            commandBuffer.Write(msg.frame, 0, msg.frame.Length);
                        }
                    }

                    if (sensor.GeneralConfig2Dirty)
                    {
                        offset++;
                        if (offset > packet.MessageCount)
                        {
                            MSAPI msg = new MSAPI(sensor.ConfigSection(eConfigSection.General_2), 0);

                            if (commandBuffer.Length + msg.frame.Length > maxFramesLength)
                            {
                                commandBufferTooLarge = true;
                                break;
                            }

                            addedCommandCount++;
                            commandBuffer.Write(msg.frame, 0, msg.frame.Length);
                        }
                    }

                    if (sensor.ProfileConfigDirty)
                    {
                        offset++;
                        if (offset > packet.MessageCount)
                        {
                            MSAPI msg = new MSAPI(sensor.ConfigSection(eConfigSection.Profile_1), 0);

                            if (commandBuffer.Length + msg.frame.Length > maxFramesLength)
                            {
                                commandBufferTooLarge = true;
                                break;
                            }

                            addedCommandCount++;
                            commandBuffer.Write(msg.frame, 0, msg.frame.Length);
                        }
                    }

                    if (sensor.ProfileConfig2Dirty)
                    {
                        offset++;
                        if (offset > packet.MessageCount)
                        {
                            MSAPI msg = new MSAPI(sensor.ConfigSection(eConfigSection.Profile_2), 0);

                            if (commandBuffer.Length + msg.frame.Length > maxFramesLength)
                            {
                                commandBufferTooLarge = true;
                                break;
                            }

                            addedCommandCount++;
                            commandBuffer.Write(msg.frame, 0, msg.frame.Length);
                        }
                    }

                    if (sensor.PendingActionControlCommand && sensor.ActionControlCommands != null)
                    {
                        bool firstMessage = true;

                        // Queued commands go out in list order, which is the order in which
                        // HandleActionControlAck removes them.
                        foreach (byte[] actionCommand in sensor.ActionControlCommands)
                        {
                            offset++;
                            if (offset > packet.MessageCount)
                            {
                                // Value 2 marks the first frame actually sent for an urgent sensor
                                // in this reply, and skipped commands do not count. Later frames
                                // get 0.
                                MSAPI msg = new MSAPI(actionCommand, firstMessage && sensor.ActionControlCommandIsUrgent ? (byte)2 : (byte)0);

                                if (commandBuffer.Length + msg.frame.Length > maxFramesLength)
                                {
                                    commandBufferTooLarge = true;
                                    // This break leaves only the command loop. The next sensor is
                                    // still tried, and a smaller frame can still fit.
                                    break;
                                }

                                firstMessage = false;
                                addedCommandCount++;
                                commandBuffer.Write(msg.frame, 0, msg.frame.Length);
                            }
                        }
                    }
                }

                //Build the output packet
                byte[] commandBufferBytes = commandBuffer.ToArray();
                // Reply layout: the header, a two-byte frame count, then the frames back to back.
                // Byte 15 becomes 1 when the size limit cut the list short.
                byte[] returnBuffer = new byte[header.Length + 2 + commandBufferBytes.Length];

                Array.Copy(header, 0, returnBuffer, 0, header.Length);
                Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(addedCommandCount)), 0, returnBuffer, header.Length, 2);
                Array.Copy(commandBufferBytes, 0, returnBuffer, header.Length + 2, commandBufferBytes.Length);
                returnBuffer[15] = Convert.ToByte(commandBufferTooLarge);

                return returnBuffer;
            }
        }

        /// <summary>
        /// Pages through the gateway's assigned sensor IDs. The first MessageCount sensors are
        /// skipped, and up to 200 IDs follow a two-byte count, four bytes each. Example: with 250
        /// sensors, a count of 0 returns the first 200 with the overflow flag set, and a second
        /// request with 200 returns the remaining 50.
        /// </summary>
        private byte[] SensorIDList(Gateway gateway, InboundPacket packet, byte[] header)
        {
            bool tooManyIds = false;
            int totalNumberSensor = 0;

            List<Sensor> sensorsToShow = new List<Sensor>();

            foreach (Sensor sensor in FindSensorsByGateway(gateway.GatewayID))
            {
                totalNumberSensor++;
                if (totalNumberSensor <= packet.MessageCount)
                {
                    continue;
                }

                sensorsToShow.Add(sensor);
                // The flag is set when the 200th ID is added, even when no further sensors exist.
                if (sensorsToShow.Count > 199)
                {
                    tooManyIds = true;
                    break;
                }
            }

            // With a null header nothing is copied, and the buffer stays all zeros.
            int headerLength = header != null ? header.Length : 0;
            byte[] returnBuffer = new byte[headerLength + 2 + (sensorsToShow.Count * 4)];

            if (headerLength > 0)
            {
                Array.Copy(header, 0, returnBuffer, 0, headerLength);
                Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(sensorsToShow.Count)), 0, returnBuffer, headerLength, 2);

                int byteOffset = headerLength + 2;
                foreach (Sensor sensor in sensorsToShow)
                {
                    // IDs are written with BitConverter, four bytes each in the machine's byte
                    // order.
                    Array.Copy(BitConverter.GetBytes(sensor.SensorID), 0, returnBuffer, byteOffset, 4);
                    byteOffset += 4;
                }

                if (gateway.RadioFirmwareVersion.ToVersion() >= new Version("2.2.0.0"))
                {
                    returnBuffer[15] = Convert.ToByte(tooManyIds);
                }
            }

            return returnBuffer;
        }

        /// <summary>
        /// Copies a configuration page uploaded by a gateway into the gateway object. The page
        /// starts right after the 16-byte inbound header, so each offset here is the same page
        /// offset that GetGatewayConfiguration writes; outbound pages sit two bytes later, behind
        /// the count field. Intervals arrive in seconds and are stored in minutes.
        /// </summary>
        private byte[] SaveGatewayConfiguration(Gateway gateway, byte[] header, byte[] configurationPage, int commVersion)
        {
            int DataHeaderLength = 16;

            switch (gateway.GatewayType)
            {
                case eGatewayType.eGateway:
                case eGatewayType.SensusCollector:
                default:
                     {
                        gateway.Port = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 10);
                        // Division by 60.0 keeps fractions, so 150 seconds become 2.5 minutes.
                        gateway.ReportInterval = BitConverter.ToUInt32(configurationPage, DataHeaderLength + 12) / 60.0;
                        gateway.NetworkListInterval = BitConverter.ToUInt32(configurationPage, DataHeaderLength + 32) / 60.0;
                        gateway.ObserveAware = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 36) != 0;

                        if (configurationPage[DataHeaderLength + 256 + 4] == 0)// Check if index four is zero to determine if IP Address
                            gateway.ServerHostAddress = ExtractIP(configurationPage, DataHeaderLength + 256);
                        else
                            gateway.ServerHostAddress = ExtractNullTermString(configurationPage, DataHeaderLength + 256, 200);
                        break;
                    }
                case eGatewayType.SensusCollector2:
                    {
                        gateway.ReportInterval = BitConverter.ToUInt32(configurationPage, DataHeaderLength) / 60.0;
                        gateway.NetworkListInterval = BitConverter.ToUInt32(configurationPage, DataHeaderLength + 4) / 60.0;
                        gateway.ObserveAware = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 8) == 1;
                        gateway.Port = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 10);

                        if (configurationPage[DataHeaderLength + 12 + 4] == 0)// Check if index four is zero to determine if IP Address
                            gateway.ServerHostAddress = ExtractIP(configurationPage, DataHeaderLength + 12);
                        else
                            gateway.ServerHostAddress = ExtractNullTermString(configurationPage, DataHeaderLength + 12, 64);
                        break;
                    }
                case eGatewayType.eGatewayGPRS:
                    {
                        gateway.GatewayIP = ExtractIP(configurationPage, DataHeaderLength + 12);
                        gateway.GatewaySubnet = ExtractIP(configurationPage, DataHeaderLength + 16);
                        gateway.GatewayDNS = ExtractIP(configurationPage, DataHeaderLength + 20);
                        gateway.SecondaryDNS = ExtractIP(configurationPage, DataHeaderLength + 24);
                        gateway.DefaultRouterIP = ExtractIP(configurationPage, DataHeaderLength + 28);
                        gateway.PollInterval = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 94) / 60.0;
                        gateway.ReportInterval = BitConverter.ToUInt32(configurationPage, DataHeaderLength + 80) / 60.0;
                        // Here the division is done in integers first, so 150 seconds become 2
                        // minutes.
                        gateway.NetworkListInterval = Convert.ToInt32(BitConverter.ToUInt32(configurationPage, DataHeaderLength + 84) / 60);
                        gateway.ObserveAware = Convert.ToBoolean(BitConverter.ToUInt16(configurationPage, DataHeaderLength + 88));
                        gateway.Port = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 90);

                        if (configurationPage[DataHeaderLength + 256 + 4] == 0)// Check if index four is zero to determine if IP Address
                            gateway.ServerHostAddress = ExtractIP(configurationPage, DataHeaderLength + 256);
                        else
                            gateway.ServerHostAddress = ExtractNullTermString(configurationPage, DataHeaderLength + 256, 128);

                        gateway.AutoConfigTime = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 112);
                        break;
                    }
                case eGatewayType.AMG001:
                    {
                        gateway.ObserveAware = Convert.ToBoolean(BitConverter.ToUInt16(configurationPage, DataHeaderLength + 10));
                        gateway.ReportInterval = BitConverter.ToUInt32(configurationPage, DataHeaderLength + 12) / 60.0;
                        gateway.NetworkListInterval = Convert.ToInt32(BitConverter.ToUInt32(configurationPage, DataHeaderLength + 16) / 60);
                        gateway.Port = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 20);
                        gateway.PollInterval = (BitConverter.ToUInt16(configurationPage, DataHeaderLength + 34)) / 60.0;
                        gateway.AutoConfigTime = (BitConverter.ToUInt16(configurationPage, DataHeaderLength + 52));

                        if (configurationPage[DataHeaderLength + 64 + 4] == 0)// Check if index four is zero to determine if IP Address
                            gateway.ServerHostAddress = ExtractIP(configurationPage, DataHeaderLength + 64);
                        else
                            gateway.ServerHostAddress = ExtractNullTermString(configurationPage, DataHeaderLength + 64, 200);
                        break;
                    }
                case eGatewayType.ETL001:
                case eGatewayType.ETL002:
                    {
                        gateway.ObserveAware = Convert.ToBoolean(BitConverter.ToUInt16(configurationPage, DataHeaderLength + 10));
                        gateway.ReportInterval = BitConverter.ToUInt32(configurationPage, DataHeaderLength + 12) / 60.0;    //report interval in minutes
                        gateway.NetworkListInterval = BitConverter.ToUInt32(configurationPage, DataHeaderLength + 16) / 60.0;     //network list interval in minutes
                        gateway.Port = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 20);
                        gateway.GPSReportInterval = (BitConverter.ToUInt32(configurationPage, DataHeaderLength + 28)) / 60.0;
                        gateway.PollInterval = BitConverter.ToUInt16(configurationPage, DataHeaderLength + 34) / 60.0;

                        byte[] key = new byte[16];
                        // The pre-shared key is read back only for this family, even though other
                        // layouts also send it.
                        Array.Copy(configurationPage, DataHeaderLength + 36, key, 0, 16);
                        gateway.PreSharedKey = key;

                        gateway.AutoConfigTime = (BitConverter.ToUInt16(configurationPage, DataHeaderLength + 52));

                        gateway.GatewayDNS = ExtractIP(configurationPage, DataHeaderLength + 56);
                        gateway.SecondaryDNS = ExtractIP(configurationPage, DataHeaderLength + 60);
                        gateway.CellAPNName = ExtractNullTermString(configurationPage, DataHeaderLength + 64, 64);
                        gateway.Username = ExtractNullTermString(configurationPage, DataHeaderLength + 128, 64);
                        gateway.Password = ExtractNullTermString(configurationPage, DataHeaderLength + 192, 64);

                        if (configurationPage[DataHeaderLength + 384 + 4] == 0)// Check if index four is zero to determine if IP Address
                            gateway.ServerHostAddress = ExtractIP(configurationPage, DataHeaderLength + 384);
                        else
                            gateway.ServerHostAddress = ExtractNullTermString(configurationPage, DataHeaderLength + 384, 64);
                        break;
                    }
                case eGatewayType.ELTE001:
                    {
                        SaveELTEGatewayConfiguration(gateway, configurationPage, DataHeaderLength);
                        break;
                    }
                case eGatewayType.LTE001:
                    {
                        SaveLTEGatewayConfiguration(gateway, configurationPage, DataHeaderLength);
                        break;
                    }
                case eGatewayType.MT001E:
                case eGatewayType.MT004E:
                    {
                        SaveEGW4GatewayConfiguration(gateway, configurationPage, DataHeaderLength);
                        break;
                    }
            }

            // IsDirty is cleared for every type, so GatewayUpdates stops pushing a page until
            // something sets it again.
            gateway.IsDirty = false;

            return ReturnEmptyAck(header);
        }

        /// <summary>
        /// Reads back the fields GetELTEGatewayConfig writes, at the same offsets, and keeps the
        /// GPS interval unconverted.
        /// </summary>
        private void SaveELTEGatewayConfiguration(Gateway gateway, byte[] configurationPage, int DHL)
        {
            gateway.GatewayIP = ExtractIP(configurationPage, DHL + 12);
            gateway.GatewaySubnet = ExtractIP(configurationPage, DHL + 16);
            gateway.GatewayDNS = ExtractIP(configurationPage, DHL + 20);
            gateway.DefaultRouterIP = ExtractIP(configurationPage, DHL + 24);
            gateway.PollInterval = BitConverter.ToUInt16(configurationPage, DHL + 30) / 60.0;
            gateway.ReportInterval = BitConverter.ToUInt32(configurationPage, DHL + 32) / 60.0;       //report interval in minutes
            gateway.NetworkListInterval = BitConverter.ToUInt32(configurationPage, DHL + 36) / 60.0;     //network list interval in minutes
            gateway.Port = BitConverter.ToUInt16(configurationPage, DHL + 40);
            gateway.ObserveAware = Convert.ToBoolean(BitConverter.ToUInt16(configurationPage, DHL + 42));

            if (configurationPage[DHL + 44 + 4] == 0)  // Check if index four is zero to determine if IP Address
                gateway.ServerHostAddress = ExtractIP(configurationPage, DHL + 44);
            else
                gateway.ServerHostAddress = ExtractNullTermString(configurationPage, DHL + 44, 32);
            gateway.GPSReportInterval = BitConverter.ToUInt32(configurationPage, DHL + 170);
            gateway.CellAPNName = ExtractNullTermString(configurationPage, DHL + 182, 32);
        }

        /// <summary>
        /// Reads back the GetLTEGatewayConfig fields; a non-zero byte 17 sets
        /// DisableNetworkOnServerError.
        /// </summary>
        private void SaveLTEGatewayConfiguration(Gateway gateway, byte[] configurationPage, int DHL)
        {
            gateway.GPSReportInterval = BitConverter.ToUInt32(configurationPage, DHL + 12);
            gateway.DisableNetworkOnServerError = Convert.ToBoolean(configurationPage[DHL + 17]);
            gateway.PollInterval = BitConverter.ToUInt16(configurationPage, DHL + 18) / 60.0;
            gateway.ReportInterval = BitConverter.ToUInt32(configurationPage, DHL + 20) / 60.0;
            gateway.NetworkListInterval = BitConverter.ToUInt32(configurationPage, DHL + 24) / 60.0;
            gateway.ObserveAware = Convert.ToBoolean(BitConverter.ToUInt16(configurationPage, DHL + 28));
            gateway.Port = BitConverter.ToUInt16(configurationPage, DHL + 30);

            if (configurationPage[DHL + 32 + 4] == 0)  // Check if index four is zero to determine if IP Address
                gateway.ServerHostAddress = ExtractIP(configurationPage, DHL + 32);
            else
                gateway.ServerHostAddress = ExtractNullTermString(configurationPage, DHL + 32, 32);

            gateway.CellAPNName = ExtractNullTermString(configurationPage, DHL + 64, 32);
        }

        /// <summary>
        /// Reads back the GetEGW4GatewayConfig fields. The host is always taken as a string, the
        /// same way it is written, and the fixed fields are ignored. NetworkListInterval uses
        /// integer division by 60.
        /// </summary>
        private void SaveEGW4GatewayConfiguration(Gateway gateway, byte[] configurationPage, int DHL)
        {
            gateway.GatewayIP = ExtractIP(configurationPage, DHL + 12);
            gateway.GatewaySubnet = ExtractIP(configurationPage, DHL + 16);
            gateway.GatewayDNS = ExtractIP(configurationPage, DHL + 20);
            gateway.DefaultRouterIP = ExtractIP(configurationPage, DHL + 24);
            gateway.DisableNetworkOnServerError = Convert.ToBoolean(configurationPage[DHL + 29]);
            gateway.PollInterval = BitConverter.ToUInt16(configurationPage, DHL + 30) / 60.0;
            gateway.ReportInterval = BitConverter.ToUInt32(configurationPage, DHL + 32) / 60.0;
            gateway.NetworkListInterval = BitConverter.ToUInt32(configurationPage, DHL + 36) / 60u;
            gateway.Port = BitConverter.ToUInt16(configurationPage, DHL + 40);
            gateway.ObserveAware = configurationPage[DHL + 42] != 0;
            gateway.ServerHostAddress = ExtractNullTermString(configurationPage, DHL + 44, 32);
        }

        /// <summary>
        /// Reads the startup payload. Bytes 0-3 give the gateway firmware in dotted form, and the
        /// rest is decoded per gateway type, mostly to set the ExternalIdentifier that
        /// FindGatewayByExternalIdentifier matches on.
        /// </summary>
        private void RecordGatewayStartup(Gateway sensorGateway, InboundPacket packet)
        {
            string gatewayFirmware = string.Format("{0}.{1}.{2}.{3}", packet.Payload[0], packet.Payload[1], packet.Payload[2], packet.Payload[3]);
            sensorGateway.GatewayFirmwareVersion = gatewayFirmware;

            switch (sensorGateway.GatewayType)
            {
                case eGatewayType.eGateway:
                    {
                        break;
                    }
                case eGatewayType.SensusCollector:
                case eGatewayType.SensusCollector2:
                    {
                        // For collectors, the message-count field holds the actual gateway type,
                        // and it replaces the stored type.
                        sensorGateway.GatewayType = (eGatewayType)packet.MessageCount;
                        break;
                    }
                case eGatewayType.AMG001:
                    {
                        // The identifier is the 64-bit number at offset 4 in decimal, then "|",
                        // then the ten bytes from offset 12 taken as characters.
                        ulong uid = BitConverter.ToUInt64(packet.Payload, 4);

                        string externalIdentifier = uid.ToString() + "|";

                        for (int i = 12; i < 12 + 10; i++)
                            externalIdentifier += (char)packet.Payload[i];

                        sensorGateway.ExternalIdentifier = externalIdentifier;
                        break;
                    }
                case eGatewayType.eGatewayGPRS:
                    {
                        byte[] uid = new byte[6];
                        Array.Copy(packet.Payload, 4, uid, 0, 6);
                        // Six bytes from offset 4 become uppercase hex without dashes, so 01 02 03
                        // 04 05 06 gives "010203040506".
                        string str = BitConverter.ToString(uid).Replace("-", "");
                        sensorGateway.ExternalIdentifier = str;
                        break;
                    }
                case eGatewayType.ETL001:
                case eGatewayType.ETL002:
                    {
                        // The identifier is the NUL-terminated string that starts at offset 6.
                        sensorGateway.ExternalIdentifier = ExtractNullTermString(packet.Payload, 6, packet.Payload.Length - 6);

                        break;
                    }

                case eGatewayType.ELTE001:
                case eGatewayType.LTE001:
                case eGatewayType.MT001E:
                case eGatewayType.MT004E:
                    {
                        // A payload of at least 74 bytes carries a six-byte ID at offsets 68-73,
                        // stored as hex. With at least 76 bytes, "|" and the string from offset 75
                        // are appended. A shorter payload leaves the previous identifier in place.
                        if (packet.Payload.Length > 73)
                        {
                            byte[] uid = new byte[6];
                            Array.Copy(packet.Payload, 68, uid, 0, 6);
                            sensorGateway.ExternalIdentifier = BitConverter.ToString(uid).Replace("-", "");
                        }

                        if (packet.Payload.Length > 75)
                        {

                            sensorGateway.ExternalIdentifier = sensorGateway.ExternalIdentifier + "|" + ExtractNullTermString(packet.Payload, 75, packet.Payload.Length - 75);
                        }
                        break;
                    }
                default:
                    {
                        byte[] uid = new byte[6];
                        Array.Copy(packet.Payload, 4, uid, 0, 6);
                        string externalIdentifier = BitConverter.ToString(uid).Replace("-", "");

                        // The six-byte ID is stored only when the message-count field is 4.
                        if (packet.MessageCount == 4)
                        {
                            sensorGateway.ExternalIdentifier = externalIdentifier;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Builds the startup reply for key delivery with a pre-shared key. With a usable key it
        /// makes a new session key and IV, then packs the first 16 key bytes, the first 12 IV bytes
        /// and the last four pre-shared-key bytes into 32 bytes. These are encrypted under the
        /// pre-shared key with a separately generated IV, and the reply holds 32 ciphertext bytes
        /// followed by that 16-byte IV. Without a usable key the reply is just the header and a
        /// zero count.
        /// </summary>
        internal byte[] ReturnStartupPacket(Gateway gateway, byte[] header)
        {
            byte[] Packet = new byte[header.Length + 2 + 48];

            // The gateway's key and IV are replaced before the reply is built, so EncryptPacket
            // and DecryptPacket use the new values from now on.
            if (IsSecurityKeyValid(gateway.PreSharedKey))
            {
                gateway.EncryptionKey = GW_Encryption.KeyGenerator();
                gateway.EncryptionIV = GW_Encryption.IVGenerator();
                byte[] tmpIV = GW_Encryption.IVGenerator();

                byte[] splice = new byte[32];
                Array.Copy(gateway.EncryptionKey, 0, splice, 0, 16);
                Array.Copy(gateway.EncryptionIV, 0, splice, 16, 12);
                Array.Copy(gateway.PreSharedKey, 12, splice, 28, 4);

                splice = GW_Encryption.Encrypt128(splice, gateway.PreSharedKey, tmpIV);

                Array.Copy(splice, 0, Packet, header.Length + 2, 32);
                Array.Copy(tmpIV, 0, Packet, header.Length + 2 + 32, 16);
            }
            else
            {
                Packet = new byte[header.Length + 2];
            }

            Array.Copy(header, 0, Packet, 0, header.Length);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(0)), 0, Packet, header.Length, 2);


            return Packet;
        }

        /// <summary>
        /// Startup reply for version 4 and later. The gateway's public point is read from payload
        /// offset 4, and a new secp256r1 key pair is made. The shared secret supplies the new
        /// session key and IV, and the server's 64-byte public point follows the header and a zero
        /// count. A payload shorter than 68 bytes gets only the header and count.
        /// </summary>
        internal byte[] ReturnStartupPacketECDHE(Gateway gateway, InboundPacket packet, byte[] header)
        {
            byte[] Packet;

            if (packet.Message != null && packet.Payload.Length >= 68)
            {
                EllipticCurvePoint Q_Point = new EllipticCurvePoint(packet.Payload, 4);
                BigInteger Private_D_Key;

                var CS = new EllipticCurveCryptoProvider("Secp256R1");

                CS.MakeKeyPair(out Private_D_Key, out EllipticCurvePoint P_Point);

                EllipticCurvePoint SharedSecret = null;
                // An infinity point derives nothing and leaves the previous key and IV, but the
                // server's public point is still sent.
                if (!Q_Point.IsInfinityPoint())
                {
                    SharedSecret = CS.DeriveSharedSecret(Private_D_Key, Q_Point);
                    gateway.EncryptionKey = SharedSecret.extractAESKEY(0);
                    gateway.EncryptionIV = SharedSecret.extractAESIV(0);
                }

                Packet = new byte[header.Length + 2 + 64];
                Array.Copy(P_Point.toArray(), 0, Packet, header.Length + 2, 64);
            }
            else
            {
                Packet = new byte[header.Length + 2];
            }

            Array.Copy(header, 0, Packet, 0, header.Length);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(0)), 0, Packet, header.Length, 2);


            return Packet;
        }

        /// <summary>
        /// Accepts a key only if it is non-null, has at least 16 bytes, and its first 16 bytes are
        /// neither all 0x00 nor all 0xFF. A shorter array throws inside and is reported as invalid.
        /// </summary>
        private bool IsSecurityKeyValid(byte[] securityKey)
        {
            if (securityKey == null)
                return false;

            try
            {
                bool fZeroKey = true;
                //Validate for Zero key
                for (int i = 0; i < 16; i++)
                {
                    if (securityKey[i] != 0)
                    {
                        fZeroKey = false;
                        break;
                    }
                }

                if (fZeroKey) //For zero key, security is invalid
                    return false;

                bool fAllOnes = true;
                //Validate for all ones key
                for (int i = 0; i < 16; i++)
                {
                    if (securityKey[i] != 255)
                    {
                        fAllOnes = false;
                        break;
                    }
                }

                if (fAllOnes) //For all ones security is invalid
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts every reply with a 16-byte header that echoes the version, sequence and message
        /// type. Bytes 10-13 hold the current time in seconds since 2010-01-01 UTC, and byte 15 is
        /// left 0 as a status byte. Version 1 puts 0 and then the gateway ID in bytes 0-7; later
        /// versions echo the gateway ID and the security field, whose bytes EncryptPacket later
        /// overwrites. Failure is logged and returns null.
        /// </summary>
        internal byte[] ResponseHeader(InboundPacket packet)
        {
            try
            {
                byte[] responseBuffer = new byte[16];

                if (packet.Version == 1)//Gateway UID
                {
                    Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(0)), 0, responseBuffer, 0, 4);
                    Array.Copy(BitConverter.GetBytes(packet.GatewayID), 0, responseBuffer, 4, 4);
                }
                else //this is used int encrytion - 
                {
                    Array.Copy(BitConverter.GetBytes(packet.GatewayID), 0, responseBuffer, 0, 4);
                    Array.Copy(BitConverter.GetBytes(packet.Security), 0, responseBuffer, 4, 4);
                }

                responseBuffer[8] = Convert.ToByte(packet.Version);
                responseBuffer[9] = Convert.ToByte(packet.Sequence);

                TimeSpan ts = DateTime.UtcNow.Subtract(new DateTime(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                // Example: exactly one day after the epoch gives 86400.
                uint dateTime = (uint)ts.TotalSeconds;

                Array.Copy(BitConverter.GetBytes(dateTime), 0, responseBuffer, 10, 4);
                responseBuffer[14] = Convert.ToByte(packet.Response);

                return responseBuffer;
            }
            catch (Exception ex)
            {
                OnLogException(ex, "MineServer.ResponseHeader(InboundPacket packet)");
                return null;
            }
        }

        /// <summary>
        /// Changes only the type byte. A null or short buffer is logged instead of thrown.
        /// </summary>
        private void UpdateResponse(byte[] responseBuffer, int responseCommand)
        {
            try
            {
                responseBuffer[14] = Convert.ToByte(responseCommand);
            }
            catch (Exception ex)
            {
                OnLogException(ex, "MineServer.UpdateResponse(byte[] responseBuffer, int responseCommand)");
            }
        }

        //Returns Header Only frame with ZeroAck(0x00)
        private byte[] ReturnZeroAck(byte[] header)
        {
            byte[] Packet = new byte[header.Length + 2];
            Array.Copy(header, 0, Packet, 0, header.Length);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(0)), 0, Packet, header.Length, 2);
            Packet[14] = Convert.ToByte(0);
            return Packet;
        }

        //Returns Header Only frame
        private byte[] ReturnEmptyAck(byte[] header)
        {
            // The two count bytes stay zero, and unlike ReturnZeroAck the header's type byte is
            // kept.
            byte[] Packet = new byte[header.Length + 2];
            Array.Copy(header, 0, Packet, 0, header.Length);
            return Packet;
        }

        /// <summary>
        /// Clears a fixed-size field with zeros, then copies in the value cut at maxLength. A value
        /// of exactly maxLength bytes leaves no zero terminator.
        /// </summary>
        private static void FillVariableLengthConfig(ref byte[] configurationPage, int start, int maxLength, byte[] value)
        {
            byte[] Fill = new byte[maxLength];
            Array.Copy(Fill, 0, configurationPage, start, maxLength);
            Array.Copy(value, 0, configurationPage, start, (value.Length > maxLength) ? maxLength : value.Length);
        }

        /// <summary>
        /// Formats the four bytes at startIndex as dotted decimal text.
        /// </summary>
        private string ExtractIP(byte[] bytes, int startIndex)
        {
            return bytes[startIndex] + "." + bytes[startIndex + 1] + "." + bytes[startIndex + 2] + "." + bytes[startIndex + 3];
        }

        private byte[] ParseIP(string hostAddress)
        {
            bool isIP = false;

            // Check for a valid ip address format
            string[] ipFrags = (hostAddress ?? string.Empty).Split('.');

            if (ipFrags.Length == 4)
            {
                isIP = true;

                int iResult;
                foreach (string str in ipFrags)
                {
                    if (!(int.TryParse(str, out iResult) && iResult >= 0 && iResult <= 255))
                    {
                        isIP = false;
                        break;
                    }
                }
            }

            byte[] hostAddressBytes;

            if (isIP)
            {
                hostAddressBytes = new byte[5];

                hostAddressBytes[0] = Convert.ToByte(Convert.ToInt32(ipFrags[0]));
                hostAddressBytes[1] = Convert.ToByte(Convert.ToInt32(ipFrags[1]));
                hostAddressBytes[2] = Convert.ToByte(Convert.ToInt32(ipFrags[2]));
                hostAddressBytes[3] = Convert.ToByte(Convert.ToInt32(ipFrags[3]));
                hostAddressBytes[4] = Convert.ToByte(0);
            }
            else
            {
                if(string.IsNullOrEmpty(hostAddress))
                {
                    hostAddressBytes = new byte[5];

                    hostAddressBytes[0] = 255;
                    hostAddressBytes[1] = 255;
                    hostAddressBytes[2] = 255;
                    hostAddressBytes[3] = 255;
                    hostAddressBytes[4] = Convert.ToByte(0);
                }
                else
                {
                    hostAddressBytes = NullTermString(hostAddress);
                }
            }

            return hostAddressBytes;
        }

        /// <summary>
        /// ASCII bytes followed by one 0. Null is treated as empty and gives a single 0 byte, and
        /// Encoding.ASCII turns non-ASCII characters into '?'.
        /// </summary>
        private byte[] NullTermString(string str)
        {
            if (str == null)
            {
                str = "";
            }
            byte[] stringBytes = Encoding.ASCII.GetBytes(str);
            byte[] nullTermStringBytes = new byte[stringBytes.Length + 1];
            Array.Copy(stringBytes, 0, nullTermStringBytes, 0, stringBytes.Length);
            return nullTermStringBytes;
        }

        /// <summary>
        /// Decodes exactly length bytes as ASCII and stops at the first NUL. If the range holds no
        /// NUL, the whole range is returned.
        /// </summary>
        private string ExtractNullTermString(byte[] bytes, int startIndex, int length)
        {
            StringBuilder strBuilder = new StringBuilder();
            foreach (char ch in Encoding.ASCII.GetChars(bytes, startIndex, length))
            {
                if (ch == '\0')
                {
                    break;
                }
                strBuilder.Append(ch);
            }
            return strBuilder.ToString();
        }
        #endregion
    }
}
