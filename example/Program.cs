/*
 * Runs a console host for a MineServer that listens on loopback over both TCP and UDP. It reads
 * the port and gateway ID from the arguments, registers that gateway and one Temperature sensor
 * per remaining argument, then attaches a printer to each server event before starting. The main
 * thread blocks on a reset event that Ctrl+C sets, so StopServer runs on the way out instead of
 * the process simply ending.
 */
using System;
using System.Net;
using System.Threading;
using Belvador.Mine;

// Usage: dotnet run --project example -- PORT GATEWAYID SENSORID...
// Starts a MineServer on TCP and UDP at 127.0.0.1:PORT, registers the gateway and its
// Temperature sensors, and prints every event until Ctrl+C.
class Program
{
    static void Main(string[] args)
    {
        // Port and gateway ID are required, but sensor IDs may be absent, which leaves a gateway
        // with no sensors.
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: dotnet run --project example -- PORT GATEWAYID SENSORID...");
            return;
        }

        // int.Parse and uint.Parse throw on text that is not a number, and uint.Parse also throws
        // on a negative ID, so the program ends before any socket opens.
        int port = int.Parse(args[0]);
        uint gatewayID = uint.Parse(args[1]);

        MineServer server = new MineServer(eMineListenerProtocol.TCPAndUDP, IPAddress.Loopback, port);
        server.RegisterGateway(new Gateway(gatewayID, eGatewayType.USB, "1.0.0.0", "2.2.0.0", "127.0.0.1", port));
        for (int i = 2; i < args.Length; i++)
            server.RegisterSensor(gatewayID, new Sensor(uint.Parse(args[i]), eSensorApplication.Temperature, "1.0.0.0", "GEN1"));

        server.SensorMessage += (sender, e) =>
        {
            foreach (SensorMessage message in e.SensorMessages)
            {
                Console.Write("SensorMessage gateway {0} sensor {1} at {2:u}:", e.GatewayID, message.SensorID, message.MessageDate);
                foreach (var datum in message.Data)
                    Console.Write(" {0}={1}", datum.Name, datum.Value is byte[] bytes ? BitConverter.ToString(bytes) : datum.Value);
                Console.WriteLine(" signal {0}% voltage {1}V", message.SignalStrengthPercent(), message.Voltage);
            }
        };
        server.GatewayMessage += (sender, e) => Console.WriteLine("GatewayMessage gateway {0} type {1} count {2}", e.GatewayMessage.GatewayID, e.GatewayMessage.MessageType, e.GatewayMessage.MessageCount);
        server.UnknownGateway += (sender, e) => Console.WriteLine("UnknownGateway {0} ({1})", e.GatewayID, e.GatewayType);
        server.UnknownSensor += (sender, e) => Console.WriteLine("UnknownSensor {0} ({1})", e.SensorID, e.Application);
        server.PersistGateway += (sender, e) => Console.WriteLine("PersistGateway {0}", e.Gateway.GatewayID);
        server.PersistSensor += (sender, e) => Console.WriteLine("PersistSensor {0}", e.Sensor.SensorID);
        server.ActionCommandResponse += (sender, e) => Console.WriteLine("ActionCommandResponse {0}", e.SID);
        server.LogException += (sender, e) => Console.WriteLine("LogException at {0}: {1}", e.Location, e.Exception.Message);

        using (ManualResetEvent stop = new ManualResetEvent(false))
        {
            // Setting e.Cancel keeps the runtime from ending the process, so control returns past
            // WaitOne to StopServer.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            server.StartServer();
            Console.WriteLine("Listening on 127.0.0.1:{0} (TCP and UDP); Ctrl+C stops.", port);
            stop.WaitOne();
        }

        server.StopServer();
        Console.WriteLine("Stopped.");
    }
}
