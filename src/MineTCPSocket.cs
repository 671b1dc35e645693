/*
 * Runs a TCP listener whose accept callback re-arms itself and then serves the accepted connection
 * on that callback thread, so several connections can be served at once. Each connection loops: it
 * reads up to 4096 bytes, passes exactly those bytes to ProcessBytes and writes back any non-null
 * reply. A 30-second read timeout, a read error or a closed peer ends the loop. _RunningClients
 * counts connections in service, and StopTCPListeners waits on it. StartTCPListeners must run
 * first, because the listener is created only there.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Belvador.Mine
{
    internal class MineTCPSocket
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

        private TcpListener TCPListener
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

        private int _RunningClients = 0;

        #region CONSTRUCTORS
        internal MineTCPSocket(MineServer instance, IPAddress ipAddress, int port)
        {
            this.IPAddress = ipAddress;
            this.Port = port;
            this.ServerInstance = instance;
        }
        #endregion

        #region PUBLIC HELPERS

        internal void StartTCPListeners()
        {
            try
            {
                this.TCPListener = new TcpListener(IPAddress, Port);
                this.TCPListener.Start();

                // The listener is passed as async state so the callback ends and re-arms the same
                // instance.
                this.TCPListener.BeginAcceptTcpClient(HandleTCPRequestAsync, TCPListener);
            }
            catch (Exception ex)
            {
                ServerInstance.OnLogException(ex, string.Format("MineTCPSocket.StartTCPListeners() IP:{0}  Port:{1}", IPAddress, Port));
                throw ex;
            }
        }

        internal void StopTCPListeners()
        {
            // Stopping ends new accepts only; open connections keep running, and the loop below
            // waits up to 30 seconds for them, checking once a second, then returns even if some
            // remain.
            TCPListener.Stop();

            //Wait for clients to exit
            int secondsLeftToWait = 30;
            while (_RunningClients > 0 && secondsLeftToWait > 0)
            {
                System.Threading.Thread.Sleep(1000);
                secondsLeftToWait--;
            }
        }
        #endregion

        #region TCP Socket Handlers		

        private void HandleTCPRequestAsync(IAsyncResult ar)
        {
            try
            {
                // Once the server stops running, the callback neither accepts nor re-arms, which
                // ends the accept chain.
                if (ServerInstance.IsServerRunning)
                {
                    //create a new TcpClient for this request and listen for the next one
                    TcpListener listener = (TcpListener)ar.AsyncState;
                    TcpClient client = null;
                    try
                    {
                        client = listener.EndAcceptTcpClient(ar);
                    }
                    catch (Exception ex)
                    {
                        ServerInstance.OnLogException(ex, "MineTCPSocket.HandleTCPRequestAsync(IAsyncResult ar) -> TcpListener.EndAcceptTcpClient(ar)");
                    }

                    // Re-arming before serving lets the next connection be accepted while this one
                    // is in its read loop, and it happens even when EndAcceptTcpClient failed.
                    listener.BeginAcceptTcpClient(HandleTCPRequestAsync, listener);

                    if (client != null)
                        HandleTCPClientComm(client);
                }
            }
            catch (Exception ex)
            {
                ServerInstance.OnLogException(ex, "MineTCPSocket.HandleTCPRequestAsync(IAsyncResult ar)");
            }
        }

        private void HandleTCPClientComm(object client)
        {
            TcpClient tcpClient = (TcpClient)client;
            NetworkStream networkStream = tcpClient.GetStream();

            try
            {
                System.Threading.Interlocked.Increment(ref _RunningClients);
                // A read that waits 30 seconds throws into the catch below, which ends this
                // connection.
                networkStream.ReadTimeout = 30 * 1000;

                while (true)
                {
                    int bytesRead = 0;
                    Byte[] defaultBuffer = new byte[4096];

                    try
                    {
                        bytesRead = networkStream.Read(defaultBuffer, 0, 4096);
                    }
                    catch (Exception)
                    {
                        Exception exc = new Exception("Failed to read request.  Restarting TCP Socket");
                        ServerInstance.OnLogException(exc, "MineTCPSocket.HandleTCPClientComm(object client) Failed to read request.  Restarting TCP Socket.");
                        break;
                    }

                    // Zero bytes means the peer closed its side, so the loop ends without logging.
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    // Only the bytes actually read are copied, so ProcessBytes never sees the
                    // unused buffer tail; each read is passed on as one unit, however the sender
                    // split its writes.
                    byte[] buf = new byte[bytesRead];
                    Array.Copy(defaultBuffer, buf, bytesRead);

                    byte[] message = ServerInstance.ProcessBytes(buf);

                    // A null result means no reply, and the loop reads again.
                    if (message != null)
                    {
                        networkStream.Write(message, 0, message.Length);
                    }
                }
            }
            catch (Exception)
            {
                Exception exc = new Exception("Failed to write response.  Restarting TCP Socket");
                ServerInstance.OnLogException(exc, "MineTCPSocket.HandleTCPClientComm(object client) Failed to write response.  Restarting TCP Socket.");
            }
            finally
            {
                try
                {
                    // The decrement is in finally so the count drops however the loop ended,
                    // letting StopTCPListeners stop waiting.
                    System.Threading.Interlocked.Decrement(ref _RunningClients);
                    tcpClient.Close();
                }
                catch (Exception)
                {
                    Exception exc = new Exception("Failed to close TCP Socket.  Restarting TCP Socket");
                    ServerInstance.OnLogException(exc, "MineTCPSocket.HandleTCPClientComm(object client) Failed to close TCP Socket.  Restarting TCP Socket.");
                }
            }
        }
        #endregion
    }
}
