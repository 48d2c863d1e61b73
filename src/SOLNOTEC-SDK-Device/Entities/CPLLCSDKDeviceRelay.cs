/*
 * Exposes a relay to the host. Given a light, it offers on, off and level actions through that
 * light; otherwise a writable relay offers plain on and off, and a read-only one offers none.
 * update syncs the light first, then sets state, sets on only for writable relays, and ends with
 * the base available property.
 */
using System.Globalization;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// A relay or contact; as a light when it is paired through a light
  /// </summary>
  public class CPLLCSDKDeviceRelay : CPLLCSDKDevice
  {
    private readonly SOLNOTECRelayDevice relay;

    private readonly SOLNOTECRelayAsLight light;

    public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice relay, SOLNOTECRelayAsLight light = null) : base(owner, relay)
    {
      this.relay = relay;
      this.light = light;
    }

    public override void establishActions()
    {
      if (light != null)
      {
        root.addAction("on", "On", args => light.setOn(0));
        root.addAction("off", "Off", args => light.setOff(0));
        // Level arrives as 0-100 and is scaled to 0-1, so "50" calls setI(0.5, 0). A missing
        // argument, or one that fails invariant-culture parsing, runs nothing.
        root.addAction("level", "Level 0-100", args => { if (args.Length > 0 && double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double level)) light.setI(level / 100, 0); });
      }
      else if (!relay.isReadOnly)
      {
        root.addAction("on", "On", args => relay.setOn());
        root.addAction("off", "Off", args => relay.setOff());
      }
    }

    public override void update()
    {
      light?.sync();

      root.setProperty("state", relay.state.ToString());
      if (!relay.isReadOnly)
      {
        root.setProperty("on", relay.isOn.ToString());
      }
      base.update();
    }
  }
}
