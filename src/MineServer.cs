/*
 * Keeps the in-memory registry of gateways and sensors, the per-sensor command queues, and the
 * events through which the packet-handling half of this partial class reports to its host. The
 * constructor creates a TCP socket, a UDP socket or both on one endpoint, and StartServer and
 * StopServer switch their listeners on and off. A gateway must be registered before sensors can be
 * assigned to it. Each sensor is stored once in _Sensors and linked to gateways through
 * _AssignedSensors. When a data-access object is supplied, the Find methods here read from it
 * instead of the dictionaries, while registration and removal still change only the dictionaries;
 * every event goes out through RaiseEventHelper.
 */
using System;
using System.Net;
using System.Collections.Generic;
using BaseApplication;

namespace Belvador.Mine
{
    /// <summary>
    /// Encapsulates the methods for processing Sensor Packets sent from the Gateway network.
    /// Handles routing UDP and TCP messages sent from Gateways.
    /// </summary>
    public partial class MineServer
    {
        #region Class Members and Constructors

        /// <summary>
        /// Optional lookup source. When it is non-null, FindGateway, FindGatewayBySensorID,
        /// FindSensor and FindSensorsByGateway return its results and ignore the dictionaries
        /// below.
        /// </summary>
        private IDataAccess DataAccess = null;

        /// <summary>
        /// Registered gateways keyed by GatewayID. RegisterGateway rejects IDs below 1 and IDs
        /// already present, so each key appears once.
        /// </summary>
        private Dictionary<uint, Gateway> _Gateways = new Dictionary<uint, Gateway>();
        /// <summary>
        /// One sensor instance per SensorID, shared by every gateway the sensor is assigned to.
        /// </summary>
        private Dictionary<uint, Sensor> _Sensors = new Dictionary<uint, Sensor>();
        /// <summary>
        /// Maps a gateway ID to the IDs of its assigned sensors. A sensor ID may appear under
        /// several gateways, but RegisterSensor adds it only once to each list.
        /// </summary>
        private Dictionary<uint, List<uint>> _AssignedSensors = new Dictionary<uint, List<uint>>();

        /// <summary>
        /// A socket stays null when the constructor's protocol does not ask for it, which is why
        /// StartServer and StopServer check for null.
        /// </summary>
        private MineTCPSocket TCPSocket = null;
        private MineUDPSocket UDPSocket = null;

        /// <summary>
        /// Represents if the Sensor server is running
        /// </summary>
        public bool IsServerRunning = false;


        /// <summary>
        /// When true, action-control acknowledgements are forwarded through the
        /// ActionCommandResponse event, and HandleActionControlAck then leaves the gateway and
        /// sensor pending flags and command queues untouched.
        /// </summary>
        public bool ProcessActionCommandResponses = false;

        /// <summary>
        /// Builds a Sensor server object assigned to a specified endpoint.
        /// </summary>
        /// <param name="protocol">The protocols the Sensor server listens on</param>
        /// <param name="address">The IP address to assign the Sensor server</param>
        /// <param name="port">The IP port number to assign the Sensor server</param>
        public MineServer(eMineListenerProtocol protocol, IPAddress address, Int32 port)
        {
            // Both listeners share the same address and port. A protocol value outside these three
            // cases leaves both sockets null, and the server then listens on nothing.
            switch (protocol)
            {
                case eMineListenerProtocol.TCPAndUDP:
                    TCPSocket = new MineTCPSocket(this, address, port);
                    UDPSocket = new MineUDPSocket(this, address, port);
                    break;
                case eMineListenerProtocol.TCP:
                    TCPSocket = new MineTCPSocket(this, address, port);
                    break;
                case eMineListenerProtocol.UDP:
                    UDPSocket = new MineUDPSocket(this, address, port);
                    break;
            }
        }

        /// <summary>
        /// The chained constructor creates the sockets first. The data-access object is then stored
        /// and takes over all later lookups.
        /// </summary>
        public MineServer(eMineListenerProtocol protocol, IPAddress address, Int32 port, IDataAccess dataAccess)
            : this(protocol, address, port)
        {
            DataAccess = dataAccess;
        }

        /// <summary>
        /// Starts the Gateway Listeners to begin receiving incoming gateway packet requests
        /// </summary>
        public void StartServer()
        {
            if (TCPSocket != null)
                TCPSocket.StartTCPListeners();

            if (UDPSocket != null)
                UDPSocket.StartUDPListeners();

            // Set once the listener calls return, even when neither socket was created.
            IsServerRunning = true;
        }

        /// <summary>
        /// Stops the Gateway Listeners to no longer receive incoming packets from Gateways
        /// </summary>
        public void StopServer()
        {
            if (TCPSocket != null)
            {
                TCPSocket.StopTCPListeners();
            }

            if (UDPSocket != null)
            {
                UDPSocket.StopUDPListeners();
            }

            IsServerRunning = false;
        }

        #endregion

        #region Client Registration

        /// <summary>
        /// Adds a gateway to the in-memory registry. A null gateway, an ID below 1 or an ID already
        /// present raises an argument exception. The catch turns it into a plain Exception that
        /// carries only the original message text, so callers see Exception rather than
        /// ArgumentException.
        /// </summary>
        public void RegisterGateway(Gateway gateway)
        {
            try
            {
                if (gateway == null)
                    throw new ArgumentNullException("gateway");

                if (gateway.GatewayID < 1)
                    throw new ArgumentException("Invalid GatewayID");

                if (_Gateways.ContainsKey(gateway.GatewayID))
                    throw new ArgumentException(string.Format("GatewayID {0} is already registered", gateway.GatewayID), "gateway");

                _Gateways.Add(gateway.GatewayID, gateway);
            }
            catch (Exception ex)
            {
                throw new Exception("Register Gateway Failed:  Message: " + ex.Message + ", InnerException: " + ex.InnerException + " ");
            }
        }

        /// <summary>
        /// Drops the gateway and its sensor-assignment list. A missing ID is ignored because
        /// Dictionary.Remove just returns false. The sensor objects themselves stay in _Sensors.
        /// </summary>
        public void RemoveGateway(uint gatewayID)
        {
            try
            {
                _Gateways.Remove(gatewayID);
                _AssignedSensors.Remove(gatewayID);
            }
            catch (Exception ex)
            {
                throw new Exception("Remove Gateway Failed:  Message: " + ex.Message + ", InnerException: " + ex.InnerException + " ");
            }
        }

        /// <summary>
        /// With DataAccess set, _Gateways is never consulted, so a gateway registered only in
        /// memory is not found. Otherwise an unknown ID yields null.
        /// </summary>
        public Gateway FindGateway(uint gatewayID)
        {
            try
            {
                if (DataAccess != null)
                {
                    return DataAccess.FindGateway(gatewayID);
                }
                return _Gateways.TryGetValue(gatewayID, out Gateway gateway) ? gateway : null;
            }
            catch (Exception ex)
            {
                throw new Exception("Find Gateway Failed: ID: " + gatewayID.ToString() + " Message: " + ex.Message + ", InnerException: " + ex.InnerException + " ");
            }
        }

        /// <summary>
        /// Scans every gateway and overwrites the result on each match, so when several gateways
        /// carry the same SensorID the last one enumerated wins. RegisterSensor sets a gateway's
        /// SensorID only for MT004E gateways.
        /// </summary>
        public Gateway FindGatewayBySensorID(uint sensorID)
        {
            try
            {
                if (DataAccess != null)
                {
                    return DataAccess.FindGatewayBySensorID(sensorID);
                }
                Gateway g = null;
                foreach(Gateway gw in _Gateways.Values)
                {
                    if (gw.SensorID == sensorID)
                    {
                        g = gw;
                    }
                }
                return g;
            }
            catch (Exception ex)
            {
                throw new Exception("FindGatewayBySensorID Failed: SensorID: " + sensorID.ToString() + " Message: " + ex.Message + ", InnerException: " + ex.InnerException + " ");
            }
        }

        /// <summary>
        /// Links a sensor to a registered gateway. The gateway is looked up through FindGateway, so
        /// with DataAccess set it must exist there rather than in _Gateways.
        /// </summary>
        public void RegisterSensor(uint gatewayID, Sensor sensor)
        {
            try
            {
                if (sensor == null)
                    throw new ArgumentNullException("sensor");

                if (sensor.SensorID < 1)
                    throw new ArgumentException("Invalid SensorID");

                Gateway gateway = FindGateway(gatewayID);
                if (gateway == null)
                    throw new ArgumentException(string.Format("GatewayID {0} is not registered", gatewayID), "gatewayID");

				// List.Find returns default(uint), which is 0, when nothing matches. SensorIDs
				// below 1 were already rejected, so a non-zero result means the sensor is already
				// listed. Example: with the list {12, 40}, SensorID 40 returns 40 and the call is
				// rejected.
				if (_AssignedSensors.ContainsKey(gatewayID) && _AssignedSensors[gatewayID].Find(delegate(uint id) { return id == sensor.SensorID; }) != 0)
					throw new ArgumentException(string.Format("SensorID {0} is already assigned to gatewayID {1}", sensor.SensorID, gatewayID), "sensor");

				// An instance already stored under this ID is kept. Registering the same ID on a
				// second gateway therefore shares the first object and does not replace it.
				if (!_Sensors.ContainsKey(sensor.SensorID))
                    _Sensors.Add(sensor.SensorID, sensor);

				if (!_AssignedSensors.ContainsKey(gatewayID))
				{
					_AssignedSensors[gatewayID] = new List<uint>();
				}
				if (!_AssignedSensors[gatewayID].Contains(sensor.SensorID))
				{
					_AssignedSensors[gatewayID].Add(sensor.SensorID);
				}
                // For an MT004E gateway with a fourth-generation sensor, the gateway records this
                // sensor's ID, and that is the value FindGatewayBySensorID matches on.
                if(gateway.GatewayType == eGatewayType.MT004E && sensor.GenerationType == eFirmwareGeneration.Fourth.ToString())
                {
                    gateway.SensorID = sensor.SensorID;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Register Sensor Failed:  Message: " + ex.Message + ", InnerException: " + ex.InnerException + " ");
            }
        }

        /// <summary>
        /// Unassigns the sensor from every gateway list, then calls ReformNetwork on every
        /// registered gateway, including gateways that never held the sensor. Only after that is
        /// the shared instance dropped from _Sensors.
        /// </summary>
        public void RemoveSensor(uint sensorID)
        {
            foreach (Gateway gateway in _Gateways.Values)
            {
                if (_AssignedSensors.ContainsKey(gateway.GatewayID))
                {
                    _AssignedSensors[gateway.GatewayID].Remove(sensorID);
                }

                gateway.ReformNetwork();
            }

            try
            {
                _Sensors.Remove(sensorID);
            }
            catch (Exception ex)
            {
                throw new Exception("Remove Sensor Failed:  Message: " + ex.Message + ", InnerException: " + ex.InnerException + " ");
            }
        }

        /// <summary>
        /// Reads from DataAccess or from the cache. On a cache miss it raises UnknownSensor with no
        /// application type, which lets handlers call RegisterSensor, and then checks the cache
        /// once more. Any exception is written to the console and returned as null rather than
        /// thrown.
        /// </summary>
        public Sensor FindSensor(uint sensorID)
        {
            try
            {
                if (DataAccess != null)
                {
                    return DataAccess.FindSensor(sensorID);
                }
                if (_Sensors.ContainsKey(sensorID))
                    return _Sensors[sensorID];

                OnUnknownSensor(sensorID, null);

                if (_Sensors.ContainsKey(sensorID))
                    return _Sensors[sensorID];

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Stack: " + ex.StackTrace + " Find Sensor Failed:  Message: " + ex.Message + ", InnerException: " + ex.InnerException + " ");
                return null;
            }
        }

        /// <summary>
        /// Returns the gateway's sensors in assignment order, resolving each ID through FindSensor.
        /// An unknown gateway yields an empty list, and an exception yields null.
        /// </summary>
        public List<Sensor> FindSensorsByGateway(uint gatewayID)
        {
            try
            {
                if (DataAccess != null)
                {
                    return DataAccess.FindSensorsByGateway(gatewayID);
                }

                List<Sensor> sensorsByGateway = new List<Sensor>();
                List<uint> sensorListByGateway = new List<uint>();

                if (_AssignedSensors.ContainsKey(gatewayID))
                {
                    sensorListByGateway = _AssignedSensors[gatewayID];
                }

                foreach (uint sId in sensorListByGateway)
                {
                    // Each lookup can itself raise UnknownSensor for an ID that is missing from
                    // the cache.
                    Sensor sensor = FindSensor(sId);
                    sensorsByGateway.Add(sensor);
                }

                return sensorsByGateway;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Stack: " + ex.StackTrace + " Find Sensor Failed:  Message: " + ex.Message + ", InnerException: " + ex.InnerException + " ");
                return null;
            }
        }

        #endregion

        #region Gateway Commands

        /// <summary>
        /// Appends a raw command frame to the sensor's queue, and RetrieveMessages later sends it
        /// to the gateway. An urgent command also sets HasUrgentTraffic on every gateway that lists
        /// the sensor. That makes a short "gwp=" request in ProcessBytes answer "CB" instead of
        /// "OK" until a data or sensor-configuration reply clears the flag.
        /// </summary>
        public void EnqueueCommand(uint sensorID, byte[] commandFrame, bool isUrgent)
        {
            Sensor sensor = FindSensor(sensorID);
            if (sensor == null)
                throw new ArgumentException("Sensor not found");
            sensor.ActionControlCommands.Add(commandFrame);
            sensor.PendingActionControlCommand = true;

            if (isUrgent)
            {
                if (!sensor.ActionControlCommandIsUrgent)
                    sensor.ActionControlCommandIsUrgent = true;

                foreach (Gateway gateway in _Gateways.Values)
                {
                    if (_AssignedSensors.ContainsKey(gateway.GatewayID) && _AssignedSensors[gateway.GatewayID].Contains(sensorID))
                        gateway.HasUrgentTraffic = true;
                }
            }
        }

        /// <summary>
        /// Empties the queue and resets both flags, so the next RetrieveMessages sends no action
        /// commands for this sensor. The gateways' HasUrgentTraffic flags are left as they are.
        /// </summary>
        public void ClearCommandQueue(uint sensorID)
        {
            Sensor sensor = FindSensor(sensorID);
            if (sensor == null)
                throw new ArgumentException("Sensor not found");

            sensor.ActionControlCommands.Clear();
            sensor.PendingActionControlCommand = false;
            sensor.ActionControlCommandIsUrgent = false;
        }

        #endregion

        #region Helper Functions

        //Raises the event to each listener, logging any exception a listener throws
        private void RaiseEventHelper<T>(EventHandler<T> eventHandler, T eventArgs)
            where T : EventArgs
        {
            if (eventHandler != null)
            {
                // Each handler is called on its own, so a handler that throws does not stop the
                // later handlers from running.
                Delegate[] delegates = eventHandler.GetInvocationList();

                foreach (Delegate del in delegates)
                {
                    EventHandler<T> handler = (EventHandler<T>)del;
                    try
                    {
                        handler(this, eventArgs);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // A listener of the log event that throws is not logged through that event again
                            if (!(eventArgs is HandleLogExceptionEventArgs))
                                this.OnLogException(ex, " MineServer." + (new System.Diagnostics.StackFrame(1)).GetMethod().Name);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }



        #endregion

        #region Events

        public event EventHandler<HandleLogExceptionEventArgs> LogException;
        /// <summary>
        /// Can be called by other types in the same assembly as well as by subclasses. If a
        /// LogException handler throws, RaiseEventHelper swallows the error instead of logging it
        /// again.
        /// </summary>
        protected internal virtual void OnLogException(Exception ex, string location)
        {
            RaiseEventHelper(LogException, new HandleLogExceptionEventArgs(ex, location));
        }

        public event EventHandler<HandlePersistGatewayEventArgs> PersistGateway;
        protected virtual void OnPersistGateway(Gateway gateway)
        {
            RaiseEventHelper(PersistGateway, new HandlePersistGatewayEventArgs(gateway));
        }

        public event EventHandler<HandlePersistSensorEventArgs> PersistSensor;
        protected virtual void OnPersistSensor(Sensor sensor)
        {
            RaiseEventHelper(PersistSensor, new HandlePersistSensorEventArgs(sensor));
        }

        public event EventHandler<GatewayMessageEventArgs> GatewayMessage;
        protected virtual void OnGatewayMessage(GatewayMessage gatewayMessage)
        {
            RaiseEventHelper(this.GatewayMessage, new GatewayMessageEventArgs(gatewayMessage));
        }

        public event EventHandler<SensorMessagesEventArgs> SensorMessage;
        protected virtual void OnSensorMessages(List<SensorMessage> sensorMessages, uint gatewayID)
        {
            RaiseEventHelper(this.SensorMessage, new SensorMessagesEventArgs(sensorMessages, gatewayID));
        }

        /// <summary>
        /// Raised from ProcessBytes when a startup message arrives from an unregistered gateway.
        /// The gateway type is taken from that packet's message-count field.
        /// </summary>
        public event EventHandler<UnknownGatewayEventArgs> UnknownGateway;
        protected virtual void OnUnknownGateway(uint gatewayID, eGatewayType gatewayType)
        {
            RaiseEventHelper(UnknownGateway, new UnknownGatewayEventArgs(gatewayID, gatewayType));
        }

        /// <summary>
        /// Raised by FindSensor with no application type, and by HandleSensorStatus with the type
        /// the sensor reported.
        /// </summary>
        public event EventHandler<UnknownSensorEventArgs> UnknownSensor;
        protected virtual void OnUnknownSensor(uint sensorID, eSensorApplication? sensorApplication)
        {
            RaiseEventHelper(UnknownSensor, new UnknownSensorEventArgs(sensorID, sensorApplication));
        }

        /// <summary>
        /// Raised only while ProcessActionCommandResponses is true, and it replaces the default
        /// acknowledgement handling.
        /// </summary>
        public event EventHandler<ActionCtrlEventArgs> ActionCommandResponse;
        protected virtual void OnActionCommandResponse(ActionCtrlEventArgs actionCtrlEventArgs)
        {
            RaiseEventHelper(ActionCommandResponse, actionCtrlEventArgs);
        }

        #endregion
    }
}
