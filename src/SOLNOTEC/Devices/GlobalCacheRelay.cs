/*
 * Represents one relay port on a unit. setClose and setOpen only ask the unit to switch the relay
 * through setRelay and do not change the local state themselves. The reported state changes only
 * through the internal setState, which keeps isOn and the move state in step.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
  public class GlobalCacheRelay : SOLNOTECRelayDevice, IGlobalCachePort
  {
    private GlobalCacheUnit unit;
    private int module;
    private int port;

    // ── Construction ────────────────────────────────────────

    internal GlobalCacheRelay(GlobalCacheUnit unit, int module, int port, string label)
    {
      Unit = unit;
      Module = module;
      Port = port;
      Number = port;
      // Unit "U1", module 2, port 1 gives "U1-RELAY-2:1".
      ID = unit.ID + "-RELAY-" + module.ToString(CultureInfo.InvariantCulture) + ":" + port.ToString(CultureInfo.InvariantCulture);
      Name = unit.Label + " Relay/" + label;
      Address = unit.Address;
      MAC = unit.MAC;
      Manufacturer = "Global Cache";
      Model = unit.Model;
      // Relays switch directly, with no intermediate moving state.
      hasTransition = false;
      isInitialized = true;
      // Every relay starts reported as open until setState says otherwise.
      setState(false);
    }

    // ── Identity / routing ──────────────────────────────────

    public GlobalCacheUnit Unit { get { return unit; } private set { unit = value; } }
    public int Module { get { return module; } private set { module = value; } }
    public int Port { get { return port; } private set { port = value; } }

    // ── State ───────────────────────────────────────────────

    internal void setState(bool closed)
    {
      onConsole?.Invoke("GC drv: GlobalCacheRelay.setState(port " + Module + ":" + Port + ") closed=" + closed);
      isOn = closed;
      // Closed maps to Closed and anything else to Open, matching isOn.
      state = closed ? SOLNOTECMoveState.Closed : SOLNOTECMoveState.Open;
    }

    public override void setClose()
    {
      onConsole?.Invoke("GC drv: GlobalCacheRelay.setClose(port " + Module + ":" + Port + ")");
      // The closed state shown here waits for setState.
      Unit.setRelay(this, true);
    }

    public override void setOpen()
    {
      onConsole?.Invoke("GC drv: GlobalCacheRelay.setOpen(port " + Module + ":" + Port + ")");
      Unit.setRelay(this, false);
    }

    // ── Diagnostics ─────────────────────────────────────────

    public override string ToString()
    {
      // The open or closed wording comes from isOn, not from state.
      return string.Format(
        "module {0}:{1} '{2}' ({3}){4}",
        Module, Port, Name, isOn ? "closed" : "open", isAvailable ? string.Empty : ", offline");
    }
  }
}
