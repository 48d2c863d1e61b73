/*
 * Keeps one TCP link to a Global Caché unit, turns its carriage-return-terminated replies into
 * lines, and tracks the sensors, relays, IR and serial ports found on it. The constructor fixes
 * identity from the address, port and optional discovery beacon; connect builds a SOLNOTECTcp
 * whose callbacks drive the rest. onConnected marks the unit online and asks for IDENTIFY and
 * getDevices; onReceive buffers bytes and hands each complete line to handleLine. Each heartbeat
 * re-sends IDENTIFY and, once stateQueried is set, announceOnline marks ports available and starts
 * sensor polling. The tcp reference, receive buffer, device list and flags share one lock, and
 * Dispose sets disposing before teardown so connect cannot build a new link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;
using Crestron.SimplSharp;

namespace SOLNOTEC.Devices
{
    /// <summary>
    ///  Global Caché iTach or Global Connect network appliance (GC-100, GlobalConnect, iTach WF2IR)
    /// </summary>
    public partial class GlobalCacheUnit : IDisposable
    {
        /// <summary>
        /// Public manufacturer name, available without an instance.
        /// </summary>
        public const string     cManufacturer = "Global Caché";                                                             // Manufacturer of all GlobalCache units
        public Action<string>                               onConsole;
        public Action<string, Exception>                    onException;
        /// <summary>
        /// The internal callbacks below are the only channel back to the owner; each is read once
        /// per call with ?. so an unset handler is skipped silently.
        /// </summary>
        internal Action<SOLNOTECBaseDevice>                    onAddDevice;                                                // Used by AddDevice    
        internal Action<SOLNOTECBaseDevice>                    onNotify;                                                   // Used by Notify
        internal Action<GlobalCacheUnit>                    onOnline;                                                   // Used by Online
        internal Action<string>                             onError;                                                    // Used by Error 
        /// <summary>
        /// Set once by the constructor as "ID=" plus either a sanitised address label or the MAC.
        /// </summary>
        private string                                      id =                    string.Empty;                       // ID
        private string                                      address =               string.Empty;                       // Address
        private              int                            port =                  SOLNOTECGlobalCache.commandPort;    // Port
        private              string                         mac =                   string.Empty;                       // MAC address string
        private              string                         model =                 string.Empty;                       // Model
        private              string                         firmwareVersion =       string.Empty;                       // FirmwareVersion string
        private              GlobalCacheFamily              family;                                                     // Device family
        /// <summary>
        /// True when the unit came from configuration rather than discovery; configured units
        /// always get an address-based ID, even with a known MAC.
        /// </summary>
        private              bool                           given;                                                      // This device was configured
        private              bool                           online;                                                     // Device is online
        /// <summary>
        /// Replaced by connect and nulled by disconnect under locker; readers copy it to a local
        /// before use.
        /// </summary>
        private SOLNOTECTcp                                    tcp;                                                        // Tcp client
        private readonly object                             locker =                new object();                       // private object for lock statements
        /// <summary>
        /// Holds the text after the last carriage return until more data completes the line;
        /// cleared on each new connection.
        /// </summary>
        private readonly StringBuilder                      received =              new StringBuilder();                // Save partial string receive
        private readonly List<SOLNOTECBaseDevice>              devices =               new List<SOLNOTECBaseDevice>();        // Devices on this unit
        private readonly List<string>                       serialNames =           new List<string>();                 // Serial names
        /// <summary>
        /// Must be true for announceOnline to run; announceOnline clears it and onConnected resets
        /// it, so each set yields one announcement per heartbeat.
        /// </summary>
        private              bool                           stateQueried;                                               // Unit state query sent
        /// <summary>
        /// Once true it stays true; connect and announceOnline check it under locker so no new link
        /// or polling starts during teardown.
        /// </summary>
        private              bool                           disposing;                                                  // Disposing
        /// <summary>
        /// Last IR transaction number; sendIR advances it inside locker so concurrent sends never
        /// share an ID.
        /// </summary>
        private              int                            transactionId;                                              // Transaction ID (1 - 9999) for IR                                                       
        /// <summary>
        /// MinValue makes the first relay query after IDENTIFY always pass the five-second limit.
        /// </summary>
        private              DateTime                       lastRelayQuery =        DateTime.MinValue;                  // TimeStamp of last relay state query
        /// <summary>
        /// Its timeout calls onPoll; the period is chosen in announceOnline.
        /// </summary>
        private readonly SOLNOTECPolling                       polling =               new SOLNOTECPolling();                 // Periodic polling of sensors module,port

        // Track which modules are in 4-wire mode
        private readonly Dictionary<int, Boolean>           fourWire =              new Dictionary<int, bool>();

        /// <summary>
        ///  Create new object (called from SOLNOTECGlobalCache.createUnit)
        /// </summary>
        internal GlobalCacheUnit(String address, int port, GlobalCacheBeacon beacon, bool configured)
        {
            // A null address becomes empty so Label, ID and string building never see null.
            setAddress(address ?? string.Empty);
            setPort(port);
            setGiven(configured);
            // Without a beacon, MAC, model and firmware stay empty and family keeps its default
            // value.
            if(beacon != null)
            {
                setMAC(beacon.MAC);
                setModel(fixModel(beacon.Model));
                setFamily(beacon.Family);
                setFirmwareVersion(beacon.Revision);
            }
            // Hooked up before any connection so polling exceptions are forwarded through
            // bubbleException.
            polling.onTimedout = onPoll;
            polling.onException = bubbleException;
            var label = Regex.Replace(Address + (port == SOLNOTECGlobalCache.commandPort ? String.Empty : $":{port}"), @"[^\.0-9a-zA-Z]", "-");
            // A discovered unit with a MAC is keyed by the MAC so its ID survives an address
            // change; otherwise the address label is used.
            setID(configured || MAC == string.Empty ? "ID=" + label : "ID=" + MAC);
        }

        // Regex matchers
        private static readonly Regex modelPattern = new Regex(@"^(?:(?:i.?tach|virtual|global)\s?(?:FLEX\s)?)?(?:connect|serial|relay|flex|IP2IR|IR|WF2IR|WF2CC|GC-\w*)(?:\s(?:\w+\s)*?(?:v[0-9]+\.[0-9]+))?(?:\s(?:\w+\s)*?(?:v[0-9]+\.[0-9]+))?(?:\s(?:\w+\s)*?(?:v[0-9]+\.[0-9]+))?$");
        /// <summary>
        /// Matches text that starts with one of three six-character prefixes followed by a word
        /// boundary.
        /// </summary>
        private static readonly Regex macPattern = new Regex(@"^(?:010000|001396|0010BE)\b");
        /// <summary>
        /// Matches a "v" version token such as "v1.2" standing as a whole word.
        /// </summary>
        private static readonly Regex versionPattern = new Regex(@"\b(?:v[0-9]+\.[0-9]+)\b");
        /// <summary>
        /// Keyed by six-character unit codes.
        /// </summary>
        private static readonly Dictionary<string, string> unitModels = new Dictionary<string, string> {
            { @"010001", @"Global Connect" },
            { @"010014", @"GCCON014" },
            { @"010015", @"iTach WF2IR" },
            { @"010016", @"WF2CC-EU" },
            { @"010017", @"WF2CC-US" },
            { @"010029", @"GCCON029" },
            { @"01002B", @"GCCON02B" },
            { @"010031", @"GCCON031" },
            { @"010033", @"GCCON033" },
            { @"001396", @"GC-100" },
            { @"0010BE", @"GC-100" },
            { @"010002", @"iTach WF2IR" },
        };
        /// <summary>
        /// The three tables below map the code that ends an identify line to a model name;
        /// onIdentify picks the table from the line's prefix, since one code can mean different
        /// things, for example "00000A" here versus in stackedModels.
        /// </summary>
        private static readonly Dictionary<string, string> moduleModels = new Dictionary<string, string>
        {                                                                
            { @"FFFFFF", @"FactorDefault-FlexColor"},                    
            { @"00000A", @"FlushMount-FlexColor"},                       
            { @"000009", @"Duplex-FlexColor"},                           
            { @"0000D8", @"WallmountIn-FlexColor"},                      
            { @"0000D3", @"WallmountOut-FlexColor"},                     
            { @"0000BE", @"WallmountBox-FlexColor"},                     
            { @"0000BD", @"2UHalfRack-FlexColor"},                       
            { @"0000B3", @"SmallBox-FlexColor"},                         
            { @"0000AD", @"MediumBox-FlexColor"},                        
            { @"0000AE", @"LargeBox-FlexColor"},                         
            { @"0000A8", @"2UchannelFrame-FlexColor"},                   
            { @"0000A6", @"MidChannelSlotFrame-FlexColor"},              
            { @"0000A7", @"EndChannelSlotFrame-FlexColor"},              
            { @"00009D", @"EurocardModule-FlexColor"},                   
            { @"xxxxxx", @"RootAndHub-FlexColor"},                       
            { @"FD0101", @"FTR-RM-3B" },
            { @"FD0100", @"FTR-RM-4" },
            { @"FD0102", @"FTR-HUB-3" },
            { @"FD0001", @"FTR-MICROCORE-B" },
            { @"000015", @"IP2R-1"},                                 
            { @"000016", @"IP2R-4"},                                 
            { @"000017", @"IP2R-DX1"},                               
            { @"00001C", @"IP2SL-MICRO"},                            
        };
        /// <summary>
        /// Used for lines that begin "stack,".
        /// </summary>
        private static readonly Dictionary<string, string> stackedModels = new Dictionary<string, string>
        {                                                                
            { @"FFFFFF", @"FactorDefault-FlexColor"},                    
            { @"00000A", @"IP2CC-Micro"},                            
            { @"000009", @"IP2CC-4"},                                
            { @"0000D8", @"2UHalfRack-FlexColor"},                       
            { @"0000D3", @"SmallBox-FlexColor"},                         
            { @"000024", @"MediumBox-FlexColor"},                        
            { @"0000BE", @"LargeBox-FlexColor"},                         
            { @"000027", @"2UchannelFrame-FlexColor"},                   
            { @"000028", @"MidChannelSlotFrame-FlexColor"},              
            { @"000034", @"IP2CC-Dx1"},                              
            { @"00007A", @"WallmountIn-FlexColor"},                      
            { @"00003B", @"IP2SL"},                                  
            { @"00003C", @"EndChannelSlotFrame-FlexColor"},              
            { @"00001D", @"IP2SL-4"},                                
            { @"00001F", @"IP2CC-SG"},                               
        };
        /// <summary>
        /// Used for lines that begin "device,"; lowercase keys must match the reply's case exactly.
        /// </summary>
        private static readonly Dictionary<string, string> deviceModels = new Dictionary<string, string>
        {                                                                
            { @"f0e100", @"Virtual"},                                
            { @"f0e103", @"IP2CC-Micro"},                            
            { @"000035", @"IP2CC-4"},                                
            { @"000067", @"IP2SL2-2"},                               
            { @"000068", @"IP2IR-2"},                                
            { @"00006E", @"IP2IR-2B"},                               
            { @"000070", @"LargeBox-FlexColor"},                         
            { @"000065", @"MidChannelSlotFrame-FlexColor"},              
            { @"0000FD", @"IP2R-4"},                                 
            { @"0000FC", @"WallmountIn-FlexColor"},                      
            { @"0000FB", @"IP2SL"},                                  
            { @"0000FE", @"FactorDefault-FlexColor"},                    
            { @"000000", @"EndChannelSlotFrame-FlexColor"},              
            { @"000002", @"IP2R-4B"},                                
        };
        // Properties: ID, Address, Port, MAC, Model, FirmwareVersion, Family

        /// <summary>
        ///  Unique ID derived from Address and Port
        /// </summary>
        public string ID
        {
            // Fixed after construction; Dictionary keys and log lines rely on it not changing when
            // the address does.
            get { return id; }
        }

        private void setID(string b)
        {
            id = b;
        }

        /// <summary>
        ///  Unit IP address as given in constructor
        /// </summary>
        public string Address
        {
            get { return address; }
        }
        /// <summary>
        /// Only the constructor and changeAddress change the address.
        /// </summary>
        private void setAddress(string b)
        {
            address = b;
        }

        /// <summary>
        ///  Unit port
        /// </summary>
        public int Port
        {
            get { return port; }
        }

        private void setPort(int b)
        {
            port = b;
        }

        /// <summary>
        ///  Unit MAC address
        /// </summary>
        public string MAC
        {
            get { return mac; }
        }

        /// <summary>
        /// Internal, unlike the other setters, so the MAC can be filled in after construction.
        /// </summary>
        internal void setMAC(string b)
        {
            mac = b;
        }

        /// <summary>
        ///  Unit model
        /// </summary>
        public string Model
        {
            get { return model; }
        }
        private void setModel(string b)
        {
            model = b;
        }

        /// <summary>
        ///  Unit firmware version
        /// </summary>
        public string FirmwareVersion
        {
            get { return firmwareVersion; }
        }

        private void setFirmwareVersion(string b)
        {
            firmwareVersion = b;
        }

        /// <summary>
        ///  Unit family
        /// </summary>
        public GlobalCacheFamily Family
        {
            get { return family; }
        }

        private void setFamily(GlobalCacheFamily b)
        {
            family = b;
        }

        /// <summary>
        ///  True if loaded from device file as opposed to discovered
        /// </summary>
        public bool isGiven
        {
            get { return given; }
        }

        private void setGiven(bool b)
        {
            given = b;
        }

        /// <summary>
        ///  Is the unit connected
        /// </summary>
        public bool isOnline
        {
            get { return online; }
        }
        private void setOnline(bool b)
        {
            online = b;
        }

        /// <summary>
        ///  Model name and IP address combined
        /// </summary>
        public string Label
        {
            get { return (Model == string.Empty ? @"Device" : Model) + @" " + Address; }
        }

        // Correct funky model names
        private static String fixModel(String b)
        {
            // Null becomes empty so the prefix tests below cannot throw.
            if (b == null)
                b = string.Empty;

            String proper;

            // Prefixes match case-insensitively, but the replacement text has fixed case; 18 and 6
            // are the lengths of the two prefixes, so only the tail is kept.
            if (b.StartsWith("Virtual-ControlCom", StringComparison.OrdinalIgnoreCase))
                proper = "Virtual ControlCore" + b.Substring(18);

            else if (b.StartsWith("iTach,", StringComparison.OrdinalIgnoreCase))
                proper = "iTach IP2IR" + b.Substring(6);

            // as-is
            else
                return b;

            return proper.Trim();
        }
        /// <summary>
        ///  Return list of devices on this unit including sensors and relays
        /// </summary>
        public List<SOLNOTECBaseDevice> Devices
        {
            // Returns a snapshot under locker so callers can loop while devices are added on
            // another thread.
            get { lock(locker) return devices.ToList(); }
        }

        /// <summary>
        ///  Provide a lambda action for outputting to the console.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            // Passes the new console to the live TCP client and every device; serial devices take
            // it through attach rather than a plain field assignment.
            this.onConsole = console;

            onConsole?.Invoke(@"GlobalCacheUnit.setConsole" + Address);

            // The field is copied first so a concurrent disconnect cannot null it between test and
            // use.
            var client = tcp;
            if (client != null)
                client.onConsole = console;

            foreach (var b in Devices)
                if (b is GlobalCacheSerial gcs)
                    gcs.attach(console);
                else
                    b.onConsole = console;
        }

        /// <summary>
        ///  Unlink the TCP object
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Dispose " + Address);

            // Set before anything else so a reconnect or polling start racing with disposal sees
            // it.
            lock (locker)
                disposing = true;

            // Polling stops before the link goes down so no poll sends on a link being torn down.
            polling.Dispose();

            disconnect();

            // Only serial devices are disposed here; sensors, relays and IR ports are left to
            // their owner.
            foreach (var b in Devices.OfType<GlobalCacheSerial>())
                b.Dispose();
        }
        #region == Comms ==

        /// <summary>
        ///  Connect to the Global Caché unit
        /// </summary>
        internal void connect()
        {            
            onConsole?.Invoke(string.Format(@"GlobalCacheUnit.Connect {0}:{1}", this.Address, this.Port));
            try
            {
                // Any old link is torn down first so at most one SOLNOTECTcp is attached at a
                // time.
                disconnect();
                lock (locker)
                {
                    // Checked under the same lock Dispose uses, so no link is built after disposal
                    // starts.
                    if (this.disposing)
                        return;

                    // Heartbeat drives identity and online checks; the client reconnects by itself
                    // after a drop.
                    this.tcp = new SOLNOTECTcp
                    {
                        onConsole = this.onConsole,
                        onException = this.onException,
                        onRx = this.onReceive,
                        onConnected = this.onConnected,
                        onDisconnected = this.onDisconnected,
                        onHeartbeat = this.onHeartbeat,     // ... send IDENTIFY query
                        traceRx = false,
                        autoReconnect = true,
                        connectTimeout = 5,
                        reconnectDelay = 5,
                        heartbeatInterval = 30,
                        heartbeatTimeout = 5,
                    };
                    this.tcp.Link(Address, Port, false);
                    // Keep-alive is enabled after Link has been called on the new client.
                    this.tcp.enableKeepAlive();
                }
            }
            catch(Exception Ex)
            {
                // Failures are reported, not thrown, so callers such as changeAddress keep going.
                onException?.Invoke(@"GlobalCacheUnit.Connect", Ex);
            }
        }

        /// <summary>
        ///  Disconnect from the Global Caché unit
        /// </summary>
        private void disconnect()
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Disconnect " + Address);
            try
            {
                // The reference is taken and cleared under the lock, while the slower UnLink and
                // Dispose run outside it.
                SOLNOTECTcp client;
                lock (locker)
                {
                    client = this.tcp;
                    this.tcp = null;
                }

                if (client == null)
                    return;

                // Clearing onDisconnected stops UnLink from triggering setOffline; callers that
                // want offline call setOffline themselves.
                client.onDisconnected = null;          // ... so that UnLink does not mark the unit offline
                // Clearing onRx keeps late data from a dead link out of the receive buffer.
                client.onRx = null;
                client.UnLink();
                client.Dispose();
            }
            catch(Exception Ex)
            {
                onException?.Invoke(@"GlobalCacheUnit.Disconnect", Ex);
            }
        }

        /// <summary>
        ///  Address changed: go offline and reconnect to the new address
        /// </summary>
        internal void changeAddress(string newAddress)
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Online " + Address + @"->" + newAddress);
            // Null, empty or unchanged addresses are ignored, so a repeated beacon does not force
            // a reconnect.
            if (String.IsNullOrEmpty(newAddress) || newAddress == this.Address)
                return;

            // Offline first so sensors and relays are reported unavailable before the new link
            // comes up.
            this.setOffline();
            setAddress(newAddress);
            connect();
        }

        /// <summary>
        ///  Terminate Tcp stream with CR
        /// </summary>
        internal bool send(string command)
        {
            // The command is logged before sending, so failed sends still appear in the console.
            onConsole?.Invoke(@"GlobalCacheUnit.Send " + Address + @": '" + command + @"'");

            try
            {
                // One read of tcp guards against disconnect nulling it mid-call; false means no
                // client, not connected, TxSend refused or an exception, so callers treat false as
                // offline.
                var client = tcp;
                return client != null && client.isConnected
                    && client.TxSend(Encoding.ASCII.GetBytes(command + "\r"));
            }
            catch (Exception Ex) { onException?.Invoke(@"GlobalCacheUnit.Send", Ex); }

            return false;
        }

        /// <summary>
        ///  Connected to the unit
        /// </summary>
        private void onConnected()
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Connected " + Address);

            // Leftover partial text, serial names and the query flag from the previous session are
            // cleared so they cannot mix with replies from the new link.
            lock (locker)
            {
                this.received.Clear();
                this.serialNames.Clear();
                this.stateQueried = false;
            }

            // Set online immediately after connecting, do not wait for identify 
            setOnline(true);

            // IDENTIFY and getDevices are sent as soon as the link is up, without waiting for a
            // reply.
            this.send(@"IDENTIFY");

            this.send(@"getDevices");
        }

        /// <summary>
        ///  Disconnected from the unit
        /// </summary>
        private void onDisconnected()
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Disconnected " + Address);
            // Called by the client on link loss; disconnect removes this handler so its own
            // teardown does not land here.
            setOffline();
        }

        // Mark offline and notify
        private void setOffline()
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Offline " + Address);

            // Mark unit offline
            this.setOnline(false);

            // Mark all ports as offline
            foreach (var b in this.Devices)
                if (b is IGlobalCachePort && false == b is GlobalCacheSerial && b.isAvailable)
                {
                    b.isAvailable = false;

                    // Notify sensors and relays - no need to notify serial devices
                    notify(b);
                }
        }

        /// <summary>
        ///  Send required commands on heartbeat
        /// </summary>
        private void onHeartbeat()
        {
            onConsole?.Invoke(@"GlobalCacheUnit.onHeartbeat " + Address);

            // Announcing before IDENTIFY uses any state query flagged since the last heartbeat.
            announceOnline();

            send(@"IDENTIFY");
        }

        /// <summary>
        ///  Poll the sensors
        /// </summary>
        private void onPoll()
        {
            // If the unit is not connected, then polling is pointless.
            onConsole?.Invoke(@"GlobalCacheUnit.onTimedout " + Address);
            // Skipped while offline so polls do not pile up as failed sends.
            if (false == this.isOnline)
                return;

            // Pushed sensors report on their own, so only the rest are queried, e.g. module 1 port
            // 3 sends "sensors get 1:3".
            foreach (var b in Devices.OfType<GlobalCacheSensor>().Where(sensor => false == sensor.isPushed))
            {
                // Poll the sensor
                send(@"sensors get " + b.Module + @":" + b.Port);
            }
        }

        // Device online/offline/invoke
        internal void notify(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Notify " + device.ID);
            // Handler exceptions are reported instead of thrown so one bad subscriber cannot break
            // the offline or online loops.
            try
            {
                this.onNotify?.Invoke(device);
            }
            catch (Exception Ex)
            {
                onException?.Invoke("GlobalCache.Invoke", Ex);
            }
        }
        #endregion

        #region == Recv ==

        // Receive a packet
        private void onReceive(byte[] data)
        {
            try
            {
                int index;
                List<string> lines = new List<string>();
                string text;
                lock (locker)
                {
                    // ASCII decoding turns each byte into one char, so a multi-byte split across
                    // packets cannot corrupt the text.
                    this.received.Append(Encoding.ASCII.GetString(data).Replace(@"\r", String.Empty));
                    text = this.received.ToString();

                    // Find last CR
                    index = text.LastIndexOf('\r');
                    // With no carriage return yet, everything stays buffered for the next packet.
                    if (index < 0)
                        return;

                    // Take the complete lines; anything after the last CR waits for more data
                    lines.AddRange(text.Substring(0, index).Split(new char[] { '\r' }));
                    // For buffer "A\rB\rC", lines "A" and "B" are taken and "C" stays; the lock is
                    // released before the lines are handled.
                    this.received.Remove(0, index + 1);
                }

                // Handle each non-empty line
                foreach (var line in lines)
                {
                    // Trimming strips any line feed after the carriage return, and blank lines are
                    // dropped.
                    var trimmed = line.Trim();
                    if (trimmed != String.Empty)
                        handleLine(trimmed);
                }
            }
            catch(Exception Ex)
            {
                // A bad line is reported here and the rest of that packet's lines are not handled.
                onException?.Invoke(@"GlobalCacheUnit.Receive", Ex);
            }
        }

        // Report the identified part, then query the relays
        private void onIdentify(string line)
        {
            onConsole?.Invoke(@"GlobalCacheUnit.Recv " + Address + @": '" + line + @"'");

            // The code is the text after the last space or comma, e.g. "device,1,000068" gives
            // "000068", which deviceModels names "IP2IR-2".
            string code = line.Substring(line.LastIndexOfAny(new char[] { ' ', ',' }) + 1).Trim();
            bool found;
            string name;
            found = line.StartsWith(@"device,") ? deviceModels.TryGetValue(code, out name)
                : line.StartsWith(@"stack,") ? stackedModels.TryGetValue(code, out name)
                : moduleModels.TryGetValue(code, out name);
            // The identified part is reported through onError with the unit label; a code missing
            // from the chosen table shows as "unknown".
            onError?.Invoke(Label + @": " + (found ? name : @"unknown") + @" (" + line + @")");

            // Limit update rate
            lock (locker)
            {
                // Relay states are queried at most once every five seconds, however often identify
                // lines arrive.
                if ((DateTime.UtcNow - lastRelayQuery).TotalSeconds < 5)
                    return;

                lastRelayQuery = DateTime.UtcNow;
            }

            // Relays are queried by the same "sensors get" command as sensors.
            foreach (var b in Devices.OfType<GlobalCacheRelay>())
                send(@"sensors get " + b.Module + @":" + b.Port);
        }

        // Find port of any device created on this unit
        private T findPort<T>(int module, int port) where T : class, IGlobalCachePort
        {
            // Returns null when no device of that type sits on the given module and port.
            lock (locker)
                return devices.OfType<T>().FirstOrDefault(b => b.Module == module && b.Port == port);
        }

        // Announce as online
        private void announceOnline()
        {
            lock (locker)
            {
                // The flag is tested and cleared in one lock so two heartbeats cannot both
                // announce.
                if (false == stateQueried)
                    return;
                stateQueried = false;
            }

            // Mark as online
            onConsole?.Invoke(@"GlobalCacheUnit.Online " + Address + @" " + Model + @" " + FirmwareVersion);

            // Update online states
            foreach (SOLNOTECBaseDevice p in this.Devices)
                if (p is IGlobalCachePort && false == p is GlobalCacheSerial && false == p.isAvailable)
                {
                    p.isAvailable = true;

                    // Notify sensors and relays - serial ports have their own online/offline
                    notify(p);
                }

            // Start polling the inputs (if any)
            bool isDisposing;
            // The disposing flag is read under the lock so polling is not restarted once Dispose
            // has begun.
            lock (this.locker)
                isDisposing = this.disposing;
            // Polling runs with 30 only when some sensor needs it; otherwise 0 is passed.
            if (isDisposing == false)
                this.polling.Start(this.Devices.OfType<GlobalCacheSensor>().Any(sensor => sensor.hasPolling) ? 30 : 0);

            try
            {
                // The owner hears of the unit going online after its ports have been updated.
                onOnline?.Invoke(this);
            }
            catch (Exception Ex)
            {
                onException?.Invoke(@"GlobalCacheUnit.OnlineInvoke", Ex);
            }
        }

        // Add new device
        private void addDevice(SOLNOTECBaseDevice device)
        {
            // The device's own console and exception handlers are replaced so all output goes
            // through this unit.
            onConsole?.Invoke(@"GlobalCacheUnit.AddDevice " + device.ID + @" " + device.Name);

            // Override version of console and exception that device attempted to set
            device.onConsole = onConsole;
            device.onException = onException;

            // Add to list
            lock (locker)
                devices.Add(device);

            // Notify
            try
            {
                // onAddDevice runs outside the lock so the handler may call back into Devices.
                onAddDevice?.Invoke(device);
            }
            catch (Exception Ex)
            {
                onException?.Invoke(@"GlobalCacheUnit.ChildOnline", Ex);
            }
        }
        #endregion

        #region == Industrial ==

        // Add a port by name
        private void addPort(int module, int port, string name)
        {
            onConsole?.Invoke(module + @":" + port + @", " + name);

            // Ignore ports on FLEXs
            if (Family == GlobalCacheFamily.flex)
                return;

            // Check whether the module is in 4-wire mode
            bool fourMode;
            // A module missing from fourWire reads as false, so serial mode is the default.
            fourWire.TryGetValue(module, out fourMode);

            // Module 2 port 1 gives "GC-100-utility-4 2:1" in four-wire mode and "GC-100-serial-3
            // 1" otherwise.
            var type = fourMode
                ? $@"GC-100-utility-4 {module}:{port}"
                : $@"GC-100-serial-3 {port}";

            // Names not listed below are ignored.
            switch (name)
            {
                case @"USB":
                case @"Console":
                case @"Power":
                case @"Batt":
                    addNamedPort(module, port, type, name);
                    return;

                case @"Util-1":
                    // The flag passed depends on the unit's family: Util-1 passes true only for
                    // Global Connect, Util-2 for Global Connect or GC-100.
                    addNamedPort(module, port, type, Family == GlobalCacheFamily.globalConnect);
                    return;

                case @"Util-2":
                    addNamedPort(module, port, type, Family == GlobalCacheFamily.globalConnect || Family == GlobalCacheFamily.gc100);
                    return;
            }
        }

        /// <summary>
        ///  Assert relay
        /// </summary>
        internal void setRelay(GlobalCacheRelay port, bool state)
        {
            onConsole?.Invoke(string.Format(@"GlobalCacheUnit.SetRelay {0}:{1} {2}", port.Module, port.Port, state));

            // Store
            var priorState = port.isOn;
            port.setState(state);

            // Turning module 1 port 2 on sends "set_state 1:2 1"; listeners are notified only when
            // the send succeeds.
            if (send($@"set_state {port.Module}:{port.Port} {(state ? 1 : 0)}"))
                this.notify(port);
            else
            {
                // The stored state is rolled back so it still matches the hardware after a failed
                // send.
                port.setState(priorState);
                this.onError?.Invoke(port.Name + @" send failed");
            }
        }

        /// <summary>
        ///  One shot IR using transaction ID
        /// </summary>
        internal bool sendIR(GlobalCacheIR port, string codeset)
        {
            onConsole?.Invoke(string.Format(@"GlobalCacheUnit.SendIR {0}:{1}", port.Module, port.Port));

            var code = GlobalCacheCode.normalize(codeset);
            // A code set that fails to normalise is reported and nothing is sent.
            if (code == null)
            {
                this.onError?.Invoke(port.Name + " invalid code set '" + codeset + @"'");
                return false;
            }

            int id;
            // The ID cycles 1 to 9999: 0 gives 1, 41 gives 42, and 9999 wraps to 1.
            lock(this.locker)
                id = this.transactionId = this.transactionId % 9999 + 1;

            // The command carries port, transaction ID, a fixed 9999 field and the normalised
            // code.
            if (send($@"sendir {port.Module}:{port.Port},{id},9999,{code}"))
                return true;

            // address appears to be offline
            this.onError?.Invoke(port.Name + @" send failed");
            return false;
        }
        #endregion

        #region == Debug ==

        /// <summary>
        ///  Summary of the unit for diagnostics
        /// </summary>
        public override String ToString()
        {
            // Formats as ID, label, family, firmware and an online or offline marker, in that
            // order.
            return String.Format("{0} {1}, {2}, {3}, {4}", this.ID, this.Label, this.Family, this.FirmwareVersion, this.isOnline ? @"(online)" : @"(offline)");
        }

        /// <summary>
        /// Sends polling exceptions to this unit's onException, so the handler set later still
        /// applies.
        /// </summary>
        private void bubbleException(string message, Exception Ex)
        {
            onException?.Invoke(message, Ex);
        }
        #endregion
    }
}
