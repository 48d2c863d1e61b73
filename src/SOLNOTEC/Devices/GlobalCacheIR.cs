/*
 * Represents one IR output port on a unit and routes its commands through that unit. The
 * constructor copies the address, MAC and model from the unit and builds a unique ID from the unit
 * ID, module and port. Send passes codes to the unit's sendIR, and Stop issues a STOPIR command
 * for this module:port. Button presses send their third value as the code.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
  public class GlobalCacheIR : SOLNOTECListButtonsDevice, IGlobalCachePort
  {
    private GlobalCacheUnit unit;
    private int module;
    private int port;
    private string mode = string.Empty;

    // ── Construction ────────────────────────────────────────

    internal GlobalCacheIR(GlobalCacheUnit unit, int module, int port, string label, string mode)
    {
      Unit = unit;
      Module = module;
      Port = port;
      // The button number is the port, not the module.
      Number = port;
      Mode = mode ?? string.Empty;
      // Unit "U1", module 1, port 3 gives "U1-IR-1:3"; invariant formatting keeps the digits
      // plain.
      ID = unit.ID + "-IR-" + module.ToString(CultureInfo.InvariantCulture) + ":" + port.ToString(CultureInfo.InvariantCulture);
      Name = unit.Label + " IR/" + label;
      Address = unit.Address;
      MAC = unit.MAC;
      Manufacturer = "Global Cache";
      Model = unit.Model;

      // The port is marked initialized at once, without any exchange with the unit.
      isInitialized = true;
    }

    // ── Identity / routing ──────────────────────────────────

    public GlobalCacheUnit Unit { get { return unit; } private set { unit = value; } }
    public int Module { get { return module; } private set { module = value; } }
    public int Port { get { return port; } private set { port = value; } }

    /// <summary>Mode string of this port.</summary>
    public string Mode { get { return mode; } internal set { mode = value ; } }

    // ── Transmit ────────────────────────────────────────────

    public bool Send(string code)
    {
      onConsole?.Invoke("GC drv: GlobalCacheIR.Send(port " + Module + ":" + Port + ") code=" + code);
      // The result is whatever the unit's sendIR reports.
      return Unit.sendIR(this, code);
    }

    public void Stop()
    {
      onConsole?.Invoke("GC drv: GlobalCacheIR.Stop(port " + Module + ":" + Port + ")");
      // For module 1, port 2 the unit receives "STOPIR,1:2".
      Unit.send("STOPIR," + Module + ":" + Port);
    }

    /// <summary>
    /// Sends values[2] as an IR code.
    /// </summary>
    public override void setPress(int index, string[] values)
    {
      onConsole?.Invoke("GC drv: GlobalCacheIR.setPress(port " + Module + ":" + Port + ", button " + index + ")");

      // A null array, fewer than three values, or an empty code sends nothing; index is only
      // logged.
      if (values == null || values.Length < 3 || string.IsNullOrEmpty(values[2]))
      {
        return;
      }

      Send(values[2]);
    }

    // ── Diagnostics ─────────────────────────────────────────

    public override string ToString()
    {
      // Gives for example "module 1:3 'Hall IR/TV' (IR)", with ", offline" appended when the port
      // is unavailable.
      return string.Format(
        "module {0}:{1} '{2}' ({3}){4}",
        Module, Port, Name, Mode, isAvailable ? string.Empty : ", offline");
    }
  }
}
