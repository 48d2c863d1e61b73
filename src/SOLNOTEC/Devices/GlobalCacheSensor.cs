/*
 * Represents one read-only contact input on a unit. Its state comes only from the internal
 * setState, which mirrors closed into both isOn and the move state. isPushed is a separate flag
 * that this class never sets itself. The sensor sends no commands to the unit.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
  public class GlobalCacheSensor : SOLNOTECRelayDevice, IGlobalCachePort
  {
    private GlobalCacheUnit unit;
    private int module;
    private int port;
    private bool pushed;

    // ── Construction ────────────────────────────────────────

    internal GlobalCacheSensor(GlobalCacheUnit unit, int module, int port, string label)
    {
      Unit = unit;
      Module = module;
      Port = port;
      Number = port;
      // Read-only marks the input as one that cannot be switched from here.
      isReadOnly = true;
      // Unit "U1", module 3, port 2 gives "U1-SENSOR-3:2".
      ID = unit.ID + "-SENSOR-" + module.ToString(CultureInfo.InvariantCulture) + ":" + port.ToString(CultureInfo.InvariantCulture);
      Name = unit.Label + " Sensor/" + label;
      Address = unit.Address;
      MAC = unit.MAC;
      Manufacturer = "Global Cache";
      Model = unit.Model;
      hasTransition = false;
      isInitialized = true;
      // The sensor starts reported as open.
      setState(false);
    }

    // ── Identity / routing ──────────────────────────────────

    public GlobalCacheUnit Unit { get { return unit; } private set { unit = value; } }
    public int Module { get { return module; } private set { module = value; } }
    public int Port { get { return port; } private set { port = value; } }

    /// <summary>
    /// Changes only through the internal setter; this class itself never writes it.
    /// </summary>
    public bool isPushed { get { return pushed; } internal set { pushed = value; } }

    // ── State ───────────────────────────────────────────────

    internal void setState(bool closed)
    {
      onConsole?.Invoke("GC drv: GlobalCacheSensor.setState(port " + Module + ":" + Port + ") closed=" + closed);
      isOn = closed;
      // Same mapping as the relay: closed gives Closed, otherwise Open.
      state = closed ? SOLNOTECMoveState.Closed : SOLNOTECMoveState.Open;
    }

    // ── Diagnostics ─────────────────────────────────────────

    public override string ToString()
    {
      // Shows both the contact state and the pushed flag, for example "(closed, released)".
      return string.Format(
        "module {0}:{1} '{2}' ({3}, {4}){5}",
        Module, Port, Name, isOn ? "closed" : "open", isPushed ? "pushed" : "released",
        isAvailable ? string.Empty : ", offline");
    }
  }
}
