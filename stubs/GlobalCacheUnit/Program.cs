// Stands in for a Global Caché unit for running and testing the driver: the console front end of StandInUnit.
using System;
using System.Collections.Generic;
using System.Threading;

namespace GlobalCacheStandIn
{
    internal static class Program
    {
        private const string Usage = "options: --listen 127.0.0.1:4998 (port 0 = free)  --modules " + StandInUnit.DefaultModules
            + "  --identify 000068  --beacon host[:9131]  --mac 00:0C:1E:12:34:56  --model \"iTach IP2IR\"  --revision 710-1005-05\n"
            + "typed: set M:P V (change an input, push sensornotify), quit";
        private static Timer beacon;

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                { "listen", "127.0.0.1:4998" }, { "modules", StandInUnit.DefaultModules }, { "identify", "000068" },
                { "beacon", null }, { "mac", "00:0C:1E:12:34:56" }, { "model", "iTach IP2IR" }, { "revision", "710-1005-05" },
            };
            for (int i = 0; i < args.Length; i += 2)
            {
                string name = args[i].TrimStart('-');
                if (!args[i].StartsWith("--") || !options.ContainsKey(name) || i + 1 >= args.Length)
                {
                    Console.Error.WriteLine(Usage);
                    return 1;
                }
                options[name] = args[i + 1];
            }

            string listen = options["listen"];
            int colon = listen.LastIndexOf(':');
            var unit = new StandInUnit(colon < 0 ? listen : listen.Substring(0, colon),
                colon < 0 ? 4998 : int.Parse(listen.Substring(colon + 1)), options["modules"], options["identify"]);
            unit.onPrint = Console.WriteLine;
            unit.Start();
            Console.WriteLine(Usage);

            if (options["beacon"] != null)
            {
                string target = options["beacon"];
                colon = target.LastIndexOf(':');
                string host = colon < 0 ? target : target.Substring(0, colon);
                int udpPort = colon < 0 ? 9131 : int.Parse(target.Substring(colon + 1));
                Console.WriteLine("beacon every 5 s to " + host + ":" + udpPort + " (" + options["model"] + ", " + options["mac"] + ")");
                beacon = new Timer(_ =>
                {
                    try
                    {
                        unit.sendBeacon(host, udpPort, options["mac"], options["model"], options["revision"]);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("beacon failed: " + e.Message);
                    }
                }, null, 0, 5000);
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1 && parts[0] == "quit")
                    break;
                if (parts.Length == 4 && parts[0] == "set" && int.TryParse(parts[1], out int m)
                    && int.TryParse(parts[2], out int p) && int.TryParse(parts[3], out int v))
                    unit.set(m, p, v);
                else if (parts.Length > 0)
                    Console.WriteLine("? " + line.Trim() + "  (set M:P V, quit)");
            }
            if (line == null)
                Thread.Sleep(Timeout.Infinite);    // standard input closed (run in the background): keep serving until killed

            beacon?.Dispose();
            unit.Stop();
            return 0;
        }
    }
}
