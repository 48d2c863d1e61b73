// Stands in for a Global Caché unit (iTach / Flex / GC-100) for running and testing the driver: it plays the hardware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GlobalCacheStandIn
{
    /// <summary>
    ///  A stand-in unit: command port (IR, relays, sensors, serial settings) and one loopback TCP port per serial port.
    /// </summary>
    public class StandInUnit : IDisposable
    {
        public const string DefaultModules = "1:IR:3,2:SERIAL:1,3:RELAY:3,4:SENSOR:3";
        public Action<string> onPrint;
        private readonly IPAddress address;
        private readonly string identify;
        private readonly List<(int module, string type, int count)> modules = new List<(int, string, int)>();
        private readonly List<string> serials = new List<string>();
        private readonly Dictionary<string, int> values = new Dictionary<string, int>();
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<TcpClient> commanders = new List<TcpClient>();
        private readonly object locker = new object();
        private int port;
        private bool running;

        public StandInUnit(string address = "127.0.0.1", int port = 4998, string modules = DefaultModules, string identify = "000068")
        {
            this.address = IPAddress.TryParse(address, out var ip) ? ip
                : Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            this.port = port;
            this.identify = identify;
            foreach (var item in modules.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = item.Split(':');
                if (parts.Length != 3 || !int.TryParse(parts[0], out int m) || !int.TryParse(parts[2], out int n) || n < 1)
                    throw new ArgumentException("bad module '" + item + "' (want module:type:count)");
                string type = parts[1].ToUpperInvariant();
                this.modules.Add((m, type, n));
                if (type == "SERIAL")
                    for (int p = 1; p <= n; p++)
                        serials.Add(m + ":" + p);
            }
        }

        /// <summary>
        ///  The bound command port (the port given, or the one picked when 0 was given).
        /// </summary>
        public int Port
        {
            get { return port; }
        }

        public void Start()
        {
            lock (locker)
                if (running)
                    return;
            for (int attempt = 0; ; attempt++)
            {
                var made = new List<TcpListener>();
                try
                {
                    made.Add(listen(port));
                    int bound = ((IPEndPoint)made[0].LocalEndpoint).Port;
                    for (int k = 0; k < serials.Count; k++)
                        made.Add(listen(bound + 1 + k));
                    port = bound;
                    lock (locker)
                    {
                        listeners.AddRange(made);
                        running = true;
                    }
                    break;
                }
                catch (SocketException)
                {
                    foreach (var l in made)
                        l.Stop();
                    if (port != 0 || attempt > 20)
                        throw;
                }
            }
            _ = accept(listeners[0], null);
            for (int k = 0; k < serials.Count; k++)
                _ = accept(listeners[k + 1], serials[k]);
            print("Global Caché stand-in " + identify + " listening on " + address + ":" + port + ", modules "
                + string.Join(" ", modules.Select(b => b.module + ":" + b.type + ":" + b.count))
                + string.Concat(serials.Select((s, k) => ", serial " + s + " on port " + (port + 1 + k))));
        }

        public void Stop()
        {
            List<TcpListener> ls;
            List<TcpClient> cs;
            lock (locker)
            {
                running = false;
                ls = listeners.ToList();
                cs = clients.ToList();
                listeners.Clear();
                clients.Clear();
                commanders.Clear();
            }
            foreach (var l in ls)
                l.Stop();
            foreach (var c in cs)
                c.Close();
            if (ls.Count > 0)
                print("stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        ///  Change an input (sensor or relay value) and push sensornotify to every connected client.
        /// </summary>
        public void set(int module, int port, int value)
        {
            value = value != 0 ? 1 : 0;
            lock (locker)
                values[module + ":" + port] = value;
            print("input " + module + ":" + port + " = " + value);
            List<TcpClient> cs;
            lock (locker)
                cs = commanders.ToList();
            foreach (var c in cs)
                write(c, "sensornotify," + module + ":" + port + "," + value + "\r");
        }

        public int get(int module, int port)
        {
            lock (locker)
                return values.TryGetValue(module + ":" + port, out int v) ? v : 0;
        }

        /// <summary>
        ///  Send one beacon datagram in the form the driver's beacon parser reads.
        /// </summary>
        public void sendBeacon(string host, int udpPort, string mac, string model, string revision)
        {
            // A real unit multicasts its beacon; this one sends to the single host given.
            string text = "AMXB DEVICEDISCOVERY<-UUID>" + mac + "<-SDKClass>Utility<-Make>GlobalCache<-Model>" + model
                + "<-Revision>" + revision + "<-Config-URL>PCB address is " + address + ".";
            using (var udp = new UdpClient())
            {
                udp.EnableBroadcast = true;
                var bytes = Encoding.ASCII.GetBytes(text);
                udp.Send(bytes, bytes.Length, host, udpPort);
            }
        }

        private TcpListener listen(int p)
        {
            var l = new TcpListener(address, p);
            // SO_REUSEADDR alone, so a restart binds despite TIME_WAIT (.NET's ReuseAddress adds SO_REUSEPORT: two units could share a port)
            if (OperatingSystem.IsLinux())
                l.Server.SetRawSocketOption(1, 2, BitConverter.GetBytes(1));
            else if (!OperatingSystem.IsWindows())
                l.Server.SetRawSocketOption(0xffff, 4, BitConverter.GetBytes(1));
            l.Start();
            return l;
        }

        private void print(string text)
        {
            onPrint?.Invoke(text);
        }

        // Accept clients: the command port when serial is null, else the loopback of that serial port
        private async Task accept(TcpListener listener, string serial)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (locker)
                {
                    if (!running)
                    {
                        client.Close();
                        return;
                    }
                    clients.Add(client);
                    if (serial == null)
                        commanders.Add(client);
                }
                print((serial == null ? "client" : "serial " + serial + " client") + " connected from " + client.Client.RemoteEndPoint);
                _ = serve(client, serial);
            }
        }

        private async Task serve(TcpClient client, string serial)
        {
            var buffer = new byte[4096];
            var line = new StringBuilder();
            try
            {
                var stream = client.GetStream();
                int n;
                while ((n = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // Serial bytes are echoed back to the sender, where a real unit passes them on
                    // to the attached serial device.
                    if (serial != null)
                    {
                        print("serial " + serial + " got: " + visible(buffer, n));
                        lock (client)
                            stream.Write(buffer, 0, n);
                        continue;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        char c = (char)buffer[i];
                        if (c != '\r' && c != '\n')
                        {
                            line.Append(c);
                            continue;
                        }
                        string text = line.ToString().Trim();
                        line.Clear();
                        if (text.Length > 0)
                            write(client, answer(text));
                    }
                }
            }
            catch (Exception)
            {
            }
            bool known;
            lock (locker)
            {
                known = clients.Remove(client);
                commanders.Remove(client);
            }
            client.Close();
            if (known)
                print((serial == null ? "client" : "serial " + serial + " client") + " disconnected");
        }

        private static void write(TcpClient client, string text)
        {
            try
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                lock (client)
                    client.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
            }
        }

        // The reply to one command line, each line ending in CR
        private string answer(string line)
        {
            int m, p;
            if (line == "IDENTIFY")
                return "device,0,0 " + identify + "\r";
            if (line == "getDevices")
                return string.Concat(modules.Select(b => "device," + b.module + "," + b.count + " " + b.type + "\r")) + "endlistdevices\r";
            if (line.StartsWith("sensors get ") && parse(line.Substring(12), out m, out p))
                return "state," + m + ":" + p + "," + get(m, p) + "\r";
            if (line.StartsWith("set_state "))
            {
                var parts = line.Substring(10).Split(' ', ',');
                if (parts.Length == 2 && parse(parts[0], out m, out p) && int.TryParse(parts[1], out int v))
                {
                    v = v != 0 ? 1 : 0;
                    // Only the stored value changes; no relay switches.
                    lock (locker)
                        values[m + ":" + p] = v;
                    print("relay " + m + ":" + p + " = " + v);
                    return "state," + m + ":" + p + "," + v + "\r";
                }
            }
            // No IR is emitted; the command is only printed and acknowledged, where a real unit
            // sends it out on the IR port.
            if (line.StartsWith("sendir"))
            {
                var parts = line.Substring(6).TrimStart(' ', ',').Split(',');
                if (parts.Length > 1 && parse(parts[0], out m, out p))
                {
                    print(line);
                    return "completeir," + m + ":" + p + "," + parts[1] + "\r";
                }
            }
            if (line.StartsWith("STOPIR") && parse(line.Substring(6).TrimStart(' ', ','), out m, out p))
            {
                print(line);
                return "stopir," + m + ":" + p + "\r";
            }
            if (line.StartsWith("set_SERIAL,"))
            {
                print(line);
                return line.Substring(4) + "\r";
            }
            print("unknown command: " + line);
            return "unknowncommand, 1\r";
        }

        // Parse "M:P"
        private static bool parse(string text, out int module, out int port)
        {
            var parts = text.Trim().Split(':');
            module = port = 0;
            return parts.Length == 2 && int.TryParse(parts[0], out module) && int.TryParse(parts[1], out port);
        }

        // Bytes with control characters shown as \r, \n, \t or \xHH
        private static string visible(byte[] bytes, int count)
        {
            var b = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                byte c = bytes[i];
                b.Append(c == 13 ? "\\r" : c == 10 ? "\\n" : c == 9 ? "\\t" : c == 92 ? "\\\\"
                    : c < 32 || c > 126 ? "\\x" + c.ToString("X2") : ((char)c).ToString());
            }
            return b.ToString();
        }
    }
}
