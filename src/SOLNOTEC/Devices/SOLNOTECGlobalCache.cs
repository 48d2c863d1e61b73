using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Represents a manager for managing many Global Cache devices page 210 protocol.
    /// </summary>
    public partial class SOLNOTECGlobalCache : SOLNOTECBaseActions
    {
        public const string beaconGroup = "239.255.250.250";
        public const int beaconPort = 9131, commandPort = 4998;


        private SOLNOTECUdp udp = null;
        private bool isDisposed = false;
        readonly List<GlobalCacheUnit> units = new List<GlobalCacheUnit>();
        public Action<GlobalCacheSerial, string> onSerialReceived;
        readonly object locker = new object();

        private bool beacon = true;
        /// <summary>
        /// Usedb discover global cache units if true(default). If false only static should be discovered statically.
        /// </summary>
        public bool useDiscovery { get => beacon; set => beacon = value; }

        /// <summary>
        /// Get a list of Global Cache Units.
        /// </summary>
        public List<GlobalCacheUnit> Units { get { lock (locker) { return units.ToList(); } } }

        /// <summary>
        /// Dispose of beacon and when notification happens and link to specified devices.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"Dispose");
            List<GlobalCacheUnit> list;
            SOLNOTECUdp udp;
            // The unit list and UDP listener are taken under the lock so that startBeacon and
            // createUnit see isDisposed and create nothing more. Stopping and disposing run
            // outside the lock.
            lock (locker)
            {
                isDisposed = true;
                list = units.ToList();
                udp = this.udp;
                this.udp = null;
            }
            try
            {
                udp?.Stop();
                udp?.Dispose();
            }
            catch(Exception ex) { onException?.Invoke($"Dispose", ex); }

            foreach (var gc in list)
                gc.Dispose();
        }

        /// <summary>
        /// Set the console display callback for debug messages.
        /// </summary>
        /// <param name="console"></param>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke($"setConsole");
            // A local copy is used because Dispose can set the field to null at any time.
            SOLNOTECUdp udp = this.udp;
            if (udp != null) udp.onConsole = console;
            foreach (var gc in Units)
                gc.setConsole(console);
        }


        /// <summary>
        /// Link up to Global Cache units for a given set of static IP addresses and start up beacon listening.
        /// </summary>
        /// <param name="addresses">IP addresses (unit or can be Host name or broadcast IP address).</param>
        /// <returns></returns>
        public bool Link(IEnumerable<string> addresses = null)
        {
            onConsole?.Invoke($"Link");
            var ok = false;
            try
            {
                onBegin?.Invoke();
                foreach (var address in (addresses ?? Enumerable.Empty<string>()).Select(a => a.Trim()).Distinct().Where(a => a != string.Empty))
                {
                    // Each address may carry an optional ":port" suffix.
                    var port = commandPort;
                    var addr = address;
                    int colon = address.LastIndexOf(':');
                    if (colon > 0 && int.TryParse(address.Substring(colon + 1), out port))
                        addr = address.Substring(0, colon);
                    else
                        port = commandPort;
                    // Only ports 1 to 65535 are accepted.
                    if (port < 1 || port > UInt16.MaxValue)
                    {
                        onError?.Invoke($"{address} has an invalid port number.");
                        continue;
                    }
                    // Literal IP text is rewritten to its canonical form so that the address
                    // comparisons in createUnit match the addresses reported by beacons. Host
                    // names pass through unchanged.
                    if (IPAddress.TryParse(addr, out IPAddress ipa)) addr = ipa.ToString();
                    createUnit(addr, port, null, true);
                    ok = true;
                }
                // The result is true if at least one static address was accepted or the beacon
                // listener is running.
                if (useDiscovery) ok |= startBeacon();
                isLinked = true;
                onEnd?.Invoke();
            }
            catch (Exception ex) { onException?.Invoke($"Link", ex); }
            return ok;
        }

        /// <summary>
        /// Start the beacon UDP listening service.
        /// </summary>
        /// <returns></returns>
        private bool startBeacon()
        {
            onConsole?.Invoke($"startBeacon");
            lock (locker)
            {
                if (isDisposed) return false;
                // An instance that is already running is kept. A stopped one is disposed and
                // replaced.
                if (udp != null && udp.IsRunning) return true;
                udp?.Dispose();
                udp = new SOLNOTECUdp(beaconGroup, beaconPort, true, false, true, true)
                {
                    onConsole = onConsole,
                    onException = onException,
                    traceRx = false,
                    onDataString = beaconListener
                };
                udp.Start();
                return udp.IsRunning;
            }
        }

        /// <summary>
        /// Callback handler for beacon messages.
        /// </summary>
        /// <param name="from">Receive IP endpoint.</param>
        /// <param name="msg">String message received.</param>
        private void beaconListener(IPEndPoint from, string msg)
        {
            try
            {
                GlobalCacheBeacon beacon = GlobalCacheBeacon.Parse(msg, from);
                // Messages that do not parse as beacons are ignored.
                if (beacon == null) return;
                onConsole?.Invoke($"{beacon} from: {from?.Address}");
                // Discovered units always use the default command port.
                createUnit(beacon.Address, SOLNOTECGlobalCache.commandPort, beacon, false);
            }
            catch (Exception ex) { onException?.Invoke("beaconListner", ex); }
        }

        /// <summary>
        /// Create a Global Cache unit and start up connection if static (given) connect or verifiy MAC is same as previous MAC.
        /// </summary>
        /// <param name="address">IP address of the given unit.</param>
        /// <param name="port">TCP port of the given unit.</param>
        /// <param name="beacon">Last received beacon message.</param>
        /// <param name="isStatic">True if the unit was given statically.</param>
        private void createUnit(string address, int port, GlobalCacheBeacon beacon, bool isStatic)
        {
            var mac = beacon?.MAC ?? string.Empty;
            GlobalCacheUnit unit;
            GlobalCacheUnit replace = null;
            lock (locker)
            {
                if (isDisposed) return;
                // Matching by MAC comes first so that a unit whose IP changed is still found.
                // Without a MAC, the address is the only key.
                unit = mac != string.Empty ? units.FirstOrDefault(gc => gc.MAC == mac) : null;
                if (unit == null)
                    unit = units.FirstOrDefault(gc => gc.Address == address);
                if (unit != null)
                {
                    if (unit.MAC == string.Empty && mac != string.Empty)
                        unit.setMAC(mac);
                    // A static call (no beacon), an unchanged address, or a unit given statically
                    // leaves the unit where it is. Only a discovered unit follows a beacon to a
                    // new address.
                    if (beacon == null || unit.Address == address || unit.isGiven) return;
                    replace = unit;
                }
                else
                {
                    unit = new GlobalCacheUnit(address, port, beacon, isStatic)
                    {
                        onConsole = onConsole,
                        onException = onException,
                        onAddDevice = onAdded,
                        onError = onError,
                        onNotify = unitUpdated,
                        onOnline = checkMac
                    };
                    units.Add(unit);
                }
            }
            if (replace != null)
            {
                onConsole?.Invoke($"Address of Global Cache {replace.ID} moved to {address}");
                replace.changeAddress(address);
            }
            else
            {
                onConsole?.Invoke($"createUnit {address} port {port} beacon {beacon} is static {isStatic}");
                // Connecting happens outside the lock because it may raise callbacks that take the
                // lock again, such as checkMac.
                unit.connect();
            }
        }

        /// <summary>
        /// Callback for created Global Cache unit.
        /// </summary>
        /// <param name="device"></param>
        private void onAdded(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Global Cache Device Added {device.ID} name {device.Name}");
            if (device is GlobalCacheSerial cs)
                cs.onReceived = serialReceived;
            onAdd?.Invoke(device);
        }

        /// <summary>
        /// Passes data received on a serial port on to the current serial receive callback.
        /// </summary>
        private void serialReceived(GlobalCacheSerial serial, string data)
        {
            onSerialReceived?.Invoke(serial, data);
        }

        /// <summary>
        /// Passes a device whose state or availability changed on to the update callback.
        /// </summary>
        private void unitUpdated(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"unitUpdated {device.ID}");
            onUpdate?.Invoke(device);
        }

        /// <summary>
        /// Called when a unit is online: a unit linked twice, at its given address and at a discovered one, keeps only the given one.
        /// </summary>
        private void checkMac(GlobalCacheUnit unit)
        {
            onConsole?.Invoke($"checkMac {unit.ID} {unit.MAC}");
            List<GlobalCacheUnit> drop;
            lock (locker)
            {
                // Units with no MAC yet are never counted as duplicates.
                var same = units.Where(gc => unit.MAC != string.Empty && gc.MAC == unit.MAC).ToList();
                // Nothing is dropped unless at least two units share the MAC and one of them was
                // given statically. The given unit always survives.
                if (same.Count < 2 || !same.Any(gc => gc.isGiven)) return;
                drop = same.Where(gc => !gc.isGiven).ToList();
                // Dropped units are removed under the lock but disposed after it is released.
                units.RemoveAll(drop.Contains);
            }
            foreach (var gc in drop)
                gc.Dispose();
        }


    }
}
