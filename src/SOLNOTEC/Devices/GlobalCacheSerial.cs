using System;
using System.Globalization;
using System.Text;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
  /// <summary>
  /// Serial port reached through its own raw TCP socket on TcpPort, separate from the unit command
  /// link. It owns a Received companion device whose availability moves with this port.
  /// </summary>
  public class GlobalCacheSerial : SOLNOTECListButtonsDevice, IGlobalCachePort, IDisposable
  {
    private GlobalCacheUnit unit;
    private int module;
    private int port;
    private int tcpPort;
    private string settings = string.Empty;
    private SOLNOTECBaseDevice received;
    private readonly object syncRoot = new object();
    private SOLNOTECTcp socket;
    private readonly StringBuilder receiveBuffer = new StringBuilder();
    private bool framing;
    private bool disposed;
    /// <summary>
    /// CR and LF both end a frame. A CRLF pair leaves an empty piece, which Split drops.
    /// </summary>
    private static readonly char[] terminators = { '\r', '\n' };

    // ── Identity / routing ──────────────────────────────────

    public GlobalCacheUnit Unit { get { return unit; } private set { unit = value; } }
    public int Module { get { return module; } private set { module = value; } }
    public int Port { get { return port; } private set { port = value; } }
    public int TcpPort { get { return tcpPort; } private set { tcpPort = value; } }

    /// <summary>Serial settings string of this port.</summary>
    public string Settings { get { return settings; } internal set { settings = value; } }


    public SOLNOTECBaseDevice Received { get { return received; } private set { received = value; } }

    public Action<GlobalCacheSerial, string> onReceived;



    /// <summary>True when the proxy TCP socket to the unit is up.</summary>
    public bool isConnected { get { var current = socket; return current != null && current.isConnected; } }

    // ── Construction / configuration ──────────────────────

    internal GlobalCacheSerial(GlobalCacheUnit unit, int module, int port, int tcpPort, string label)
    {
      Unit = unit;
      Module = module;
      Port = port;
      TcpPort = tcpPort;
      // Number is the module here, whereas relays and sensors use the port.
      Number = module;
      ID = unit.ID + "-SERIAL-" + module.ToString(CultureInfo.InvariantCulture) + ":" + port.ToString(CultureInfo.InvariantCulture);
      // An empty label gives just "<unit label> Serial".
      Name = unit.Label + " Serial" + (label == string.Empty ? string.Empty : " " + label);
      Address = unit.Address;
      MAC = unit.MAC;
      Manufacturer = "Global Cache";
      Model = unit.Model;

      // Stays offline until the proxy socket connects. onConnected sets it available.
      isAvailable = false;
      isInitialized = true;

      // Companion device for received data. It is registered with the unit alongside this port, so
      // both are reported.
      Received = new SOLNOTECBaseDevice
      {
        ID = ID + "-RX",
        Name = Name + " received",
        Address = Address,
        MAC = MAC,
        Manufacturer = Manufacturer,
        Model = Model,
        Number = module,
        isAvailable = false,
        isInitialized = true
      };
    }

    /// <summary>
    /// Sets the console trace for this port and its socket.
    /// </summary>
    internal void attach(Action<string> trace)
    {
      onConsole = trace;
      onConsole?.Invoke("GC drv: GlobalCacheSerial.attach → port=" + Module + ":" + Port);
      var client = socket;
      if (client != null)
      {
        client.onConsole = trace;
      }
    }

    /// <summary>
    /// Opens the raw-TCP proxy socket to the unit on this port. Received bytes feed onRx,
    /// which line-frames on CR/LF and raises onReceived per message. No-op while a link
    /// already exists to the same unit address or after Dispose.
    /// </summary>
    internal void attach()
    {
      onConsole?.Invoke("GC drv: GlobalCacheSerial.attach → establishing proxy socket to " + Unit.Address + ":" + TcpPort);

      try
      {
        lock (syncRoot)
        {
          if (disposed)
          {
            return;
          }

          // Keep the existing link when it is bound to the unit's current address; autoReconnect
          // covers drops. Address holds the address from the last bind, so a unit address change
          // causes a rebind.
          if (socket != null && Address == Unit.Address)
          {
            return;
          }

          // Unbinding first keeps at most one proxy socket per port.
          unbind();

          // Recorded here for the same-address check above.
          Address = Unit.Address;
          socket = new SOLNOTECTcp
          {
            onConsole = onConsole,
            onException = onException,
            onRx = onRx,
            onConnected = onConnected,
            onDisconnected = onDisconnected,
            traceRx = false,
            autoReconnect = true,
            connectTimeout = 5,
            reconnectDelay = 5
          };
          socket.Link(Unit.Address, TcpPort, false);
          socket.enableKeepAlive();
        }
      }
      catch (Exception e)
      {
        onException?.Invoke("GlobalCacheSerial.send", e);
      }
    }

    /// <summary>
    /// Tears down the current proxy socket. Safe when no socket exists. The old socket's
    /// callbacks are detached before disconnect, so it cannot change this port's
    /// availability afterwards.
    /// </summary>
    private void unbind()
    {
      onConsole?.Invoke("GC drv: GlobalCacheSerial.unbind → tearing down proxy socket for port " + Module + ":" + Port);
      var s = socket;
      // Clear the field first so Send and isConnected stop using the old socket.
      socket = null;
      if (s == null)
      {
        return;
      }
      // Detach the callbacks before UnLink so the disconnect it causes cannot call back into this
      // port.
      s.onConnected = null;
      s.onDisconnected = null;
      s.onRx = null;
      s.UnLink();
      s.Dispose();
      isAvailable = false;
      Received.isAvailable = false;
    }

    /// <summary>
    /// Tears down the socket permanently.
    /// </summary>
    public void Dispose()
    {
      onConsole?.Invoke("GC drv: GlobalCacheSerial.Dispose → " + Module + ":" + Port);
      lock (syncRoot)
      {
        // Set under syncRoot so an attach running alongside cannot bind a new socket afterwards.
        // onRx also checks this flag.
        disposed = true;
        unbind();
      }
    }

    // ── Transmit ────────────────────────────────────────────

    /// <summary>
    /// Sends bytes to the physical serial device through the unit proxy port. No CR/LF is
    /// added. Returns false while no socket exists or it is not connected.
    /// </summary>
    public bool Send(string payload)
    {
      onConsole?.Invoke("GC drv: GlobalCacheSerial.Send(port " + Module + ":" + Port + ") tx=" + SOLNOTECDump.Hex(string.Empty, payload ?? string.Empty));

      try
      {
        var current = socket;
        // A null or empty payload returns false without sending anything.
        if (string.IsNullOrEmpty(payload) || current == null || !current.isConnected)
        {
          return false;
        }
        return current.TxSend(SOLNOTECCopy.StringToBytes(payload));
      }
      catch (Exception e)
      {
        onException?.Invoke("GlobalCacheSerial.Send", e);
      }

      return false;
    }

    /// <summary>
    /// Sets the serial parameters of this port on the unit.
    /// </summary>
    public void configure(int baud, string flow, string parity)
    {
      onConsole?.Invoke("GC drv: GlobalCacheSerial.configure(port " + Module + ":" + Port + ") " + baud + "," + flow + "," + parity);
      // This goes over the unit command link, not the proxy socket. For example, module 1, port 1,
      // baud 9600 give "set_SERIAL,1:1,9600,<flow>,<parity>".
      Unit.send(string.Format("set_SERIAL,{0}:{1},{2},{3},{4}", Module, Port, baud, flow, parity));
    }

    // ── Remote buttons ──────────────────────────────────────

    /// <summary>
    /// Joins the values from index 2 on with commas and sends them as a binary string.
    /// </summary>
    public override void setPress(int index, string[] values)
    {
      onConsole?.Invoke("GC drv: GlobalCacheSerial.setPress(port " + Module + ":" + Port + ", button " + index + ")");

      // Values 0 and 1 never form part of the payload, so fewer than three values sends nothing.
      if (values == null || values.Length < 3)
      {
        return;
      }

      // For example, values {"a","b","x","y"} join to "x,y" before conversion.
      var tx = string.Join(",", values, 2, values.Length - 2);
      if (tx != string.Empty)
        Send(SOLNOTECCopy.ToBinaryString(tx));
    }

    // ── Rx path ─────────────────────────────────────────────

    private void onConnected()
    {
      onConsole?.Invoke("GC drv: GlobalCacheSerial.onConnected(port " + Module + ":" + Port + ")");

      lock (syncRoot)
      {
        // Drop any fragment from the previous connection and return to pass-through mode, so old
        // and new data are never joined.
        receiveBuffer.Clear();
        framing = false;
      }

      // Both entities mirror the socket.
      isAvailable = true;
      Received.isAvailable = true;
      // Each device is registered separately, so each needs its own notification.
      Unit.notify(this);
      Unit.notify(Received);
    }

    private void onDisconnected()
    {
      onConsole?.Invoke("GC drv: GlobalCacheSerial.onDisconnected(port " + Module + ":" + Port + ")");

      // Both entities mirror the socket.
      isAvailable = false;
      Received.isAvailable = false;
      Unit.notify(this);
      Unit.notify(Received);
    }

    private void onRx(byte[] received)
    {
      try
      {
        if (received == null || received.Length == 0)
          return;

        string chunk = SOLNOTECCopy.BytesToString(received);
        onConsole?.Invoke("GC drv: GlobalCacheSerial.onRx(port " + Module + ":" + Port + ") " + SOLNOTECDump.Hex(string.Empty, chunk));

        string[] frames;
        lock (syncRoot)
        {
          // Bytes that arrive after Dispose are dropped.
          if (disposed)
            return;

          // Framing: chunks pass through unchanged until the first terminator is seen;
          // after that only terminator-delimited frames are emitted. An unterminated
          // burst longer than 1024 characters is flushed as one frame.
          if (!framing && chunk.IndexOfAny(terminators) < 0)
          {
            // Before the first terminator, a chunk is emitted as-is and nothing is buffered.
            frames = new[] { chunk };
          }
          else
          {
            // Framing stays on until the next onConnected resets it.
            framing = true;
            receiveBuffer.Append(chunk);
            var text = receiveBuffer.ToString();
            // i is the last terminator. Everything up to and including it is complete; for
            // example, "AB\rC" gives the frame "AB".
            var i = text.LastIndexOfAny(terminators);
            receiveBuffer.Clear();
            // With no terminator and more than 1024 characters, the whole text becomes one frame
            // and the buffer is left empty.
            if (i < 0 && text.Length > 1024)
            {
              frames = new[] { text };
            }
            else
            {
              // When i is -1 and the text is at most 1024 characters, Substring(0, 0) yields no
              // frames, so nothing is emitted yet.
              TextBuffer.keepRemainder(receiveBuffer, text, i + 1);
              frames = text.Substring(0, i + 1).Split(terminators, StringSplitOptions.RemoveEmptyEntries);
            }
          }
        }

        // Handlers run outside the lock. Each is guarded on its own, so one throwing handler does
        // not drop the remaining frames.
        foreach (var message in frames)
        {
          try
          {
            onReceived?.Invoke(this, message);
          }
          catch (Exception e)
          {
            onException?.Invoke("GC drv: GlobalCacheSerial.onReceived", e);
          }
        }
      }
      catch (Exception e)
      {
        onException?.Invoke("GlobalCacheSerial.onDataReceived", e);
      }
    }

    // ── Diagnostics ─────────────────────────────────────────

    public override string ToString()
    {
      return string.Format(
        "module {0}:{1} '{2}' (tcp {3}, settings {4}){5}",
        Module, Port, Name, TcpPort, Settings, isAvailable ? string.Empty : ", offline");
    }
  }
}
