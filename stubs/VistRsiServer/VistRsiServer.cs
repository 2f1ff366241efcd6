// Stand-in for the trainer's RSI property server, which can't be had here. It speaks JSON-RPC 2.0
// in netstrings on loopback: properties set by clients, their observers, listApi, probes streaming
// the numeric properties, error replies, and the VISTtick heartbeat rising once a second. A value
// that reads as a bool is kept as True/False. Run as a program it is the trainer as the host sees
// it: it holds the named mutex EvdarelSimAppMutex, writes each property a client sets to the
// console as "property = value", and sets each "property=value" line of its standard input as the
// trainer would, telling observers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VistRsiServer
{
    /// <summary>
    /// Runs each accepted socket on its own background thread: Connection.Run reads framed
    /// requests, Answer parses them, and Handle acts on the shared values table under its lock. Set
    /// stores a value only when its text differs, then sends onPropertyChanged to the connections
    /// observing that name. Each connected probe is a timer on its connection that samples the
    /// current number every 1000 / rate milliseconds, so a rate of 100 gives 10 ms. Stop needs an
    /// earlier Start, because it disposes the tick timer that Start creates.
    /// </summary>
    public class Server
    {
        const int MaxSampleRate = 100;
        readonly TcpListener listener;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly List<Connection> connections = new List<Connection>();
        readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        Timer tick;
        int vistTick;
        /// <summary>Where each property a client sets is written; none in the tests.</summary>
        TextWriter echo;

        public Server(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            tick = new Timer(_ => Set("VISTtick", (++vistTick).ToString(CultureInfo.InvariantCulture)), null, 1000, 1000);
        }

        public void Stop()
        {
            tick.Dispose();
            listener.Stop();
            lock (connections)
            {
                foreach (Connection c in connections.ToList()) c.Close();
            }
        }

        public static void Main(string[] args)
        {
            using (new Mutex(true, "EvdarelSimAppMutex"))
            {
                Server server = new Server(args.Length > 0 ? int.Parse(args[0]) : 8081) { echo = Console.Out };
                server.Start();
                Console.WriteLine("RSI stand-in listening on 127.0.0.1:" + server.Port);
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    int equals = line.IndexOf('=');
                    if (equals > 0) server.Set(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
                }
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    Connection c = new Connection(this, listener.AcceptSocket());
                    lock (connections) connections.Add(c);
                    new Thread(c.Run) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        Dictionary<string, object> Property(string name)
        {
            lock (values)
            {
                if (name == null || !values.TryGetValue(name, out string value))
                    throw new KeyNotFoundException("Unknown property: " + name);
                string type = bool.TryParse(value, out _) ? "bool" : IsNumber(value, out _) ? "number" : "string";
                return new Dictionary<string, object> { { "property", name }, { "value", value }, { "isMutable", name != "VISTtick" }, { "type", type } };
            }
        }

        static bool IsNumber(string value, out double number)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        static string AsText(object value)
        {
            return value == null ? "" : value is string ? (string)value : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Stores the value and tells every observer, only when it changed.</summary>
        void Set(string name, string value)
        {
            if (bool.TryParse(value, out bool flag)) value = flag.ToString();
            lock (values)
            {
                if (values.TryGetValue(name, out string old) && old == value) return;
                values[name] = value;
            }
            Dictionary<string, object> property = Property(name);
            lock (connections)
            {
                foreach (Connection c in connections.Where(c => c.Observes(name)).ToList())
                    c.Notify("onPropertyChanged", property);
            }
        }

        bool TryGet(string name, out double number)
        {
            lock (values)
            {
                number = 0;
                return values.TryGetValue(name, out string value) && IsNumber(value, out number);
            }
        }

        object Handle(Connection c, string method, Dictionary<string, object> p)
        {
            string name = p != null && p.ContainsKey("property") ? AsText(p["property"]) : p != null && p.ContainsKey("probe") ? AsText(p["probe"]) : null;
            switch (method)
            {
                case "getProperty":
                    return Property(name);
                case "setProperty":
                    Set(name, AsText(p["value"]));
                    Dictionary<string, object> set = Property(name);
                    echo?.WriteLine(name + " = " + set["value"]);
                    return set;
                case "observeProperty":
                    c.Observe(name, true);
                    return Property(name);
                case "unobserveProperty":
                    c.Observe(name, false);
                    return true;
                case "listApi":
                    lock (values)
                    {
                        return new Dictionary<string, object> {
                            { "properties", values.Keys.Select(Property).ToList() },
                            { "probes", values.Keys.Where(k => IsNumber(values[k], out _)).Select(k => new Dictionary<string, object> { { "probe", k }, { "maxSampleRate", MaxSampleRate } }).ToList() } };
                    }
                case "connectProbe":
                    if (!TryGet(name, out _)) throw new KeyNotFoundException("Not a probe: " + name);
                    int rate = Math.Max(1, Math.Min(MaxSampleRate, Convert.ToInt32(p["sampleRate"])));
                    c.StartProbe(name, rate, () => { TryGet(name, out double v); return v; });
                    return new Dictionary<string, object> { { "probe", name }, { "actualSampleRate", rate } };
                case "disconnectProbe":
                    c.StopProbe(name);
                    return new Dictionary<string, object> { { "probe", name } };
            }
            throw new InvalidOperationException("Unknown method: " + method);
        }

        class Connection
        {
            readonly Server server;
            readonly Socket socket;
            readonly HashSet<string> observed = new HashSet<string>();
            readonly Dictionary<string, Timer> probes = new Dictionary<string, Timer>();

            public Connection(Server server, Socket socket)
            {
                this.server = server;
                this.socket = socket;
            }

            public bool Observes(string name)
            {
                lock (observed) return observed.Contains(name);
            }

            public void Observe(string name, bool on)
            {
                lock (observed)
                {
                    if (on) observed.Add(name); else observed.Remove(name);
                }
            }

            public void StartProbe(string name, int rate, Func<double> sample)
            {
                StopProbe(name);
                lock (probes)
                    probes[name] = new Timer(_ => Notify("onProbeData", new[] { new Dictionary<string, object> { { "probe", name }, { "data", new[] { sample() } } } }), null, 0, 1000 / rate);
            }

            public void StopProbe(string name)
            {
                lock (probes)
                {
                    if (probes.TryGetValue(name, out Timer t)) t.Dispose();
                    probes.Remove(name);
                }
            }

            public void Notify(string method, object @params)
            {
                Send(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "method", method }, { "params", @params } });
            }

            void Send(Dictionary<string, object> message)
            {
                byte[] payload = Encoding.UTF8.GetBytes(server.serializer.Serialize(message));
                byte[] frame = Encoding.ASCII.GetBytes(payload.Length + ":").Concat(payload).Concat(new[] { (byte)',' }).ToArray();
                try
                {
                    lock (socket) socket.Send(frame);
                }
                catch (Exception) { Close(); }
            }

            public void Close()
            {
                lock (probes)
                {
                    foreach (Timer t in probes.Values) t.Dispose();
                    probes.Clear();
                }
                lock (server.connections) server.connections.Remove(this);
                socket.Close();
            }

            public void Run()
            {
                try
                {
                    using (NetworkStream stream = new NetworkStream(socket))
                    {
                        while (true)
                        {
                            string request = ReadNetstring(stream);
                            if (request == null) break;
                            Answer(request);
                        }
                    }
                }
                catch (Exception) { }
                Close();
            }

            void Answer(string request)
            {
                Dictionary<string, object> call = server.serializer.Deserialize<Dictionary<string, object>>(request);
                string method = AsText(call["method"]);
                object id = call.ContainsKey("id") ? call["id"] : 0;
                Dictionary<string, object> reply = new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id } };
                try
                {
                    reply["result"] = server.Handle(this, method, call.ContainsKey("params") ? call["params"] as Dictionary<string, object> : null);
                }
                catch (Exception e)
                {
                    reply["error"] = e.Message;
                }
                Send(reply);
            }

            static string ReadNetstring(Stream stream)
            {
                StringBuilder length = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) != ':')
                {
                    if (b < 0) return null;
                    length.Append((char)b);
                }
                byte[] payload = new byte[int.Parse(length.ToString()) + 1];
                for (int read = 0, n; read < payload.Length; read += n)
                {
                    n = stream.Read(payload, read, payload.Length - read);
                    if (n == 0) return null;
                }
                return Encoding.UTF8.GetString(payload, 0, payload.Length - 1);
            }
        }
    }
}
