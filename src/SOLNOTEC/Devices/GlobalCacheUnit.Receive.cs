/*
 * Parses the lines a Global Caché unit sends and turns them into port devices and state updates.
 * handleLine tries each kind of line in a fixed order: an identify reply, a device listing, the
 * endlistdevices marker, a state or sensornotify line, a serial settings line, and finally an
 * error reply; any other line is only logged. Listing lines go to addModule, which creates one IR,
 * relay, sensor or serial object per port. Ports that already exist are skipped, so a repeated
 * listing adds nothing twice. The two addNamedPort overloads each add a single sensor or relay
 * under a given label.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Devices
{
    public partial class GlobalCacheUnit
    {
        /// <summary>
        /// Six hex digits at the end of the line, after the start, whitespace or a comma.
        /// </summary>
        private static readonly Regex identifyLine = new Regex(@"(?:^|[\s,])[0-9A-Fa-f]{6}$");
        /// <summary>
        /// Groups are module, count and type: "device,1,3 IR" is module 1 with three IR ports.
        /// </summary>
        private static readonly Regex deviceLine = new Regex(@"^device,(\d+),(\d+)\s+(\S+)");
        /// <summary>
        /// Groups are kind, module, port and value: "state,3:2,1" sets module 3, port 2 to 1.
        /// </summary>
        private static readonly Regex stateLine = new Regex(@"^(state|sensornotify),(\d+):(\d+),(\d+)");
        private static readonly Regex serialLine = new Regex(@"^SERIAL,(\d+):(\d+),(.*)$");

        #region == Lines ==

        // Handle one line that the unit sent
        private void handleLine(string line)
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Line " + Address + @": '" + line + @"'");

            // This test comes first, so a line such as "device,0,0 000068" goes to onIdentify and
            // never to addModule.
            if (identifyLine.IsMatch(line))
            {
                onIdentify(line);
                return;
            }

            Match m;
            if ((m = deviceLine.Match(line)).Success)
                addModule(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Value);
            else if (line.StartsWith(@"endlistdevices"))
            {
                // stateQueried is set under locker before announceOnline runs.
                lock (locker)
                    stateQueried = true;
                announceOnline();
            }
            else if ((m = stateLine.Match(line)).Success)
            {
                int module = int.Parse(m.Groups[2].Value), port = int.Parse(m.Groups[3].Value);
                // Any value other than "0" counts as closed.
                bool closed = m.Groups[4].Value != @"0";
                var relay = findPort<GlobalCacheRelay>(module, port);
                var sensor = findPort<GlobalCacheSensor>(module, port);
                // When both a relay and a sensor sit on the same module and port, the relay takes
                // the update. Lines for unknown ports are ignored.
                if (relay != null)
                {
                    relay.setState(closed);
                    notify(relay);
                }
                else if (sensor != null)
                {
                    // Only sensornotify sets isPushed; nothing here clears it, and "state" lines
                    // leave it unchanged.
                    if (m.Groups[1].Value == @"sensornotify")
                        sensor.isPushed = true;
                    sensor.setState(closed);
                    notify(sensor);
                }
            }
            else if ((m = serialLine.Match(line)).Success)
            {
                var serial = findPort<GlobalCacheSerial>(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
                if (serial != null)
                    serial.Settings = m.Groups[3].Value;
            }
            else if (line.StartsWith(@"ERR") || line.StartsWith(@"unknowncommand"))
                onError?.Invoke(Label + @": " + line);
        }

        // Add the ports of a module as listed by getDevices
        private void addModule(int module, int count, string type)
        {
            onConsole?.Invoke(@"GlobalCacheUnit.AddModule " + module + @"," + count + @" " + type);

            // A port name: the count is the port number
            if (type != @"IR" && type != @"SERIAL" && type != @"RELAY" && type != @"SENSOR")
            {
                // For any other type the count is the port number: "device,5,2 XYZ" calls
                // addPort(5, 2, "XYZ").
                addPort(module, count, type);
                return;
            }

            // Ports are numbered from 1 to count; a count of 0 adds none.
            for (int port = 1; port <= count; port++)
            {
                var label = module + @":" + port;
                if (type == @"SERIAL")
                {
                    var serial = findPort<GlobalCacheSerial>(module, port);
                    if (serial == null)
                    {
                        // Each serial gets TCP port Port + 1 + the number of serials already
                        // added, so with Port 4998 the first is 4999 and the second 5000.
                        serial = new GlobalCacheSerial(this, module, port, Port + 1 + Devices.OfType<GlobalCacheSerial>().Count(), label);
                        addDevice(serial);
                        addDevice(serial.Received);
                    }
                    // attach runs for an existing serial as well, every time its module is listed.
                    serial.attach();
                }
                else if (findPort<IGlobalCachePort>(module, port) != null)
                    continue;
                else if (type == @"IR")
                    addDevice(new GlobalCacheIR(this, module, port, label, @"IR"));
                else if (type == @"RELAY")
                    addDevice(new GlobalCacheRelay(this, module, port, label));
                else
                    addDevice(new GlobalCacheSensor(this, module, port, label) { hasPolling = true });
            }
        }

        // Read-only status input
        private void addNamedPort(int module, int port, string type, string name)
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Status " + module + @":" + port + @" " + type + @" " + name);

            // The sensor's label is the type and the name joined by a space.
            if (findPort<IGlobalCachePort>(module, port) == null)
                addDevice(new GlobalCacheSensor(this, module, port, type + @" " + name));
        }

        // Utility port: a relay or an input
        private void addNamedPort(int module, int port, string type, bool relay)
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Utility " + module + @":" + port + @" " + type + @" " + relay);

            if (findPort<IGlobalCachePort>(module, port) != null)
                return;

            if (relay)
                addDevice(new GlobalCacheRelay(this, module, port, type));
            else
                addDevice(new GlobalCacheSensor(this, module, port, type));
        }
        #endregion
    }
}
