/*
 * Receives datagrams on a UDP socket, re-arms the receive before handling each one and replies to
 * the sender's endpoint. Datagrams under 16 bytes are treated as text pings. Longer ones are
 * parsed as a 16-byte header plus payload, decrypted when Security is nonzero and the gateway is
 * known, checked against in-flight packets for a repeated gateway ID and sequence, then passed to
 * ProcessPacket. A receive error closes the socket and rebinds it on the same local endpoint.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace Belvador.Mine
{
    internal class MineUDPSocket
    {
        
        #region PROPERTIES
        private IPAddress IPAddress
        {
            get;
            set;
        }

        private int Port
        {
            get;
            set;
        }

        private UdpClient UDPListener
        {
            get;
            set;
        }

        private MineServer ServerInstance
        {
            get;
            set;
        }
        #endregion

        private volatile int _RunningClients = 0;

        #region CONSTRUCTORS
        internal MineUDPSocket(MineServer instance, IPAddress ipAddress, int port)
        {
            this.IPAddress = ipAddress;
            this.Port = port;
            this.ServerInstance = instance;
        }
        #endregion

        #region PUBLIC HELPERS
        internal void StartUDPListeners()
        {
            try
            {
                UDPListener = new UdpClient(new IPEndPoint(IPAddress, Port));
                UDPListener.BeginReceive(HandleUDPRequestAsync, UDPListener);
            }
            catch (Exception ex)
            {
                ServerInstance.OnLogException(ex, string.Format("MineUDPSocket.StartUDPSockets() IP:{0}  Port:{1}  - (Failed on Startup) ", IPAddress, Port));
                // The failure is logged, then rethrown as a new exception holding the original
                // message and inner exception text.
                throw new Exception("Start UDP  Failed:  Message: " + ex.Message + ", InnerException: " + ex.InnerException + " ");
            }
        }

        internal void StopUDPListeners()
        {
            // Closing stops receives; handlers already running get up to 30 seconds, checked once
            // a second, to finish.
            UDPListener.Close();

            //Wait for clients to exit
            int secondsLeftToWait = 30;
            while (_RunningClients > 0 && secondsLeftToWait > 0)
            {
                System.Threading.Thread.Sleep(1000);
                secondsLeftToWait--;
            }
        }

        #endregion

        #region UDP Socket Handlers
        /// <summary>
        /// Static, so every MineUDPSocket instance shares this list of packets currently being
        /// handled, which duplicate detection searches.
        /// </summary>
        static List<InboundPacket> ActiveUDPConnections = new List<InboundPacket>();
        volatile object UdpConLock = new object();

        private void HandleUDPRequestAsync(IAsyncResult ar)
        {
            try
            {

                //create a new UDP Socket for this request and listen for the next one
                var listener = (UdpClient)ar.AsyncState;
                // With a null Client nothing is handled and no new receive starts, ending this
                // listener's chain.
                if (listener.Client != null)
                {
                    // Captured before EndReceive so that a replacement socket can bind the same
                    // address and port if receiving fails.
                    IPEndPoint localEP = (IPEndPoint)listener.Client.LocalEndPoint;
                    byte[] message;
                    IPEndPoint clientEP = new IPEndPoint(IPAddress.Any, 0);

                    try
                    {
                        message = listener.EndReceive(ar, ref clientEP);
                    }
                    catch (Exception ex)
                    {
                        ServerInstance.OnLogException(ex, "MineUDPSocket.HandleUDPRequestAsync(IAsyncResult ar) -> UdpSocket.EndReceiveFrom(ar, ref clientEP) innerException:" + ex.InnerException);
                        listener.Close();
                        // The replacement becomes UDPListener, so a later StopUDPListeners closes
                        // the new socket.
                        UdpClient replacementListener = new UdpClient(localEP);
                        UDPListener = replacementListener;
                        replacementListener.BeginReceive(HandleUDPRequestAsync, replacementListener);
                        return;
                    }

                    try
                    {
                        listener.BeginReceive(HandleUDPRequestAsync, listener);
                    }
                    catch (Exception ex)
                    {
                        ServerInstance.OnLogException(ex, "MineUDPSocket.HandleUDPRequestAsync(IAsyncResult ar) -> UdpSocket.BeginReceive(HandleUDPRequestAsync, UdpListener) innerException:" + ex.InnerException);
                        UdpClient replacementListener = new UdpClient(localEP);
                        replacementListener.BeginReceive(HandleUDPRequestAsync, replacementListener);
                    }

                    // Handling runs after the next receive is armed, so datagrams can be handled
                    // at the same time on separate callback threads.
                    HandleUDPSocketComm(message, clientEP, listener);
                }
            }
            catch (Exception ex)
            {
                ServerInstance.OnLogException(ex, "MineUDPSocket.HandleUDPRequestAsync(IAsyncResult ar)  innerException:" + ex.InnerException);
                // Any other failure restarts the listener, which blocks this callback for up to 30
                // seconds while handlers finish; a failed restart is only logged.
                StopUDPListeners();

                try
                {
                    StartUDPListeners();
                }
                catch (Exception ex2)
                {
                    ServerInstance.OnLogException(ex2, "MineUDPSocket.HandleUDPRequestAsync(IAsyncResult ar) Unable to start UDP Listener,  innerException:" + ex.InnerException);
                }
            }
        }

        private void HandleUDPSocketComm(byte[] Message, IPEndPoint clientEndPoint, UdpClient udpListener)
        {
            try
            {
                System.Threading.Interlocked.Increment(ref _RunningClients);

                // A datagram shorter than the header is read as ASCII. UDPTest gets Success. A
                // gwp= prefix in any case gets CB for a known gateway with urgent traffic and OK
                // otherwise. Any other text gets an empty reply.
                if (Message.Length < 16)
                {
                    byte[] buff = new byte[0];

                    try
                    {
                        string str = ASCIIEncoding.ASCII.GetString(Message);
                        if (str == "UDPTest")
                        {
                            buff = ASCIIEncoding.ASCII.GetBytes("Success");
                        }
                        else if (str.ToLower().StartsWith("gwp="))
                        {
                            // The prefix and NUL characters are stripped, so GWP=1234 followed by
                            // a NUL parses as 1234; text that is not a uint throws, is logged, and
                            // still gets the empty reply.
                            uint gatewayID = Convert.ToUInt32(str.ToLower().Replace("gwp=", "").Replace("\0", ""));
                            Gateway g = ServerInstance.FindGateway(gatewayID);
                            if (g != null)
                            {
                                if (g.HasUrgentTraffic)
                                    buff = ASCIIEncoding.ASCII.GetBytes("CB");
                                else
                                    buff = ASCIIEncoding.ASCII.GetBytes("OK");
                            }
                            else
                            {
                                buff = ASCIIEncoding.ASCII.GetBytes("OK");
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        ServerInstance.OnLogException(ex2, "MineUDPSocket.HandleUDPClientComm invalid ping");
                    }
                    // Every short datagram gets a reply, even a zero-length one.
                    udpListener.Client.SendTo(buff, clientEndPoint);
                    return;
                }

                Gateway gateway = null;
                InboundPacket packet = new InboundPacket();
                packet.ReceivedDate = DateTime.UtcNow;

                //byte 8:   Version 
                packet.Version = Message[8];

                //byte 9:   Sequence
                packet.Sequence = Message[9];

                //byte 0-3: Gateway ID
                packet.GatewayID = BitConverter.ToUInt32(Message, 0);
                // uint.MaxValue is never looked up by ID; such packets can only match later by
                // external identifier.
                if (packet.GatewayID < uint.MaxValue)
                    gateway = ServerInstance.FindGateway(packet.GatewayID);

                //byte 4-7: Security
                packet.Security = BitConverter.ToUInt32(Message, 4);

                bool invalidKey = false;
                // ID, Security, Version and Sequence come from the raw bytes; the remaining fields
                // are read after decryption, which runs only for a nonzero Security with a known
                // gateway.
                if (packet.Security > 0 && gateway != null)
                {
                    try
                    {
                        Message = ServerInstance.DecryptPacket(gateway, Message);

                        // A decrypted byte 12 that is not a defined message type counts as a wrong
                        // key, as does any exception from decryption.
                        if (!Enum.IsDefined(typeof(eGatewayMessageType), Convert.ToInt32(Message[12])))
                        {
                            invalidKey = true;
                        }
                    }
                    catch
                    {
                        invalidKey = true;
                    }
                }

                // A bad key is answered by resetDataAck instead of ProcessPacket, and the packet
                // never enters the in-flight list.
                if (invalidKey)
                {
                    ServerInstance.resetDataAck(gateway, packet, udpListener, clientEndPoint);
                    return;
                }

                //byte 10-11: Power
                packet.Power = BitConverter.ToUInt16(Message, 10);

                //byte 12:     Response
                packet.Response = Message[12];

                //byte 13:     More
                packet.More = Convert.ToBoolean(Message[13]);

                //byte 14-15: Message Count
                packet.MessageCount = BitConverter.ToUInt16(Message, 14);

                //byte [16]:  Payload start - byte[16] is the 17th byte 
                packet.Message = Message;

                Boolean isDuplicateConnection = false;
                // The duplicate check and the add run under one lock. Sequence is one byte, so a
                // repeat of ID and sequence within 256 packets, while the first is still in
                // flight, is dropped without a reply.
                lock (UdpConLock)
                {
                    foreach (InboundPacket inCon in ActiveUDPConnections)
                    {
                        if (inCon.GatewayID == packet.GatewayID && inCon.Sequence == packet.Sequence)
                        {
                            isDuplicateConnection = true;
                            break;
                        }
                    }

                    if (!isDuplicateConnection)
                        ActiveUDPConnections.Add(packet);
                }

                if (!isDuplicateConnection)
                {
                    // A packet with ID uint.MaxValue, Security 0 and a settings request is matched
                    // by the six bytes at offset 16 as uppercase hex without dashes; for example,
                    // 00 1A 2B 3C 4D 5E gives 001A2B3C4D5E. A message shorter than 22 bytes throws
                    // here and is logged.
                    if (packet.GatewayID == uint.MaxValue && packet.Security == 0 && packet.Response == (int)eGatewayMessageType.GatewaySettingsRequest)
                        gateway = ServerInstance.FindGatewayByExternalIdentifier(BitConverter.ToString(packet.Message, 16, 6).Replace("-", ""));

                    // With no gateway found, nothing is sent, but the packet is still removed
                    // below.
                    if (gateway != null)
                    {
                        byte[] responseBytes = ServerInstance.ProcessPacket(packet, gateway);

                        udpListener.Client.SendTo(responseBytes, clientEndPoint);
                    }

                    // Removes this packet, then walks backwards so RemoveAt cannot shift unchecked
                    // entries, dropping any entry older than 15 seconds, such as one whose handler
                    // threw before reaching here.
                    lock (UdpConLock)
                    {
                        //remove conn 
                        ActiveUDPConnections.Remove(packet);

                        //capture cleanup
                        for (int x = ActiveUDPConnections.Count; x > 0; x--)
                        {
                            if (ActiveUDPConnections[x - 1].ReceivedDate < DateTime.UtcNow.AddSeconds(-15))
                                ActiveUDPConnections.RemoveAt(x - 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ServerInstance.OnLogException(ex, "MineUDPSocket.HandleUDPSocketComm(byte[] Message, IPEndPoint clientEndPoint, UdpClient udpListener)");
            }
            finally
            {
                // Runs on every path, including the early returns, so each increment is matched.
                System.Threading.Interlocked.Decrement(ref _RunningClients);
            }
        }

        #endregion
    }
}
