using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// An appliance: its activities are actions, its alerts are events
  /// </summary>
  public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice
  {
    private readonly SOLNOTECApplianceDevice appliance;

    private readonly List<string[]> activities;

    private readonly HashSet<string> alerts = new HashSet<string>();

    /// <param name="activities">Action id, label and the device's activity</param>
    public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice device, List<string[]> activities) : base(owner, device)
    {
      appliance = device;
      this.activities = activities;
    }

    public override void establishActions()
    {
      foreach (var activity in activities)
      {
        root.addAction(activity[0], activity[1], args => appliance.setActivity(activity[2]));
      }
    }

    public override void establishEvents()
    {
      foreach (var name in appliance.alerts)
      {
        root.addEvent(name, name);
        lock (alerts)
        {
          alerts.Add(name);
        }
      }
    }

    /// <summary>
    /// True when the alert event is established
    /// </summary>
    public bool alert(string name)
    {
      onConsole?.Invoke($"{device.Name}:alert {name}");

      lock (alerts)
      {
        return alerts.Contains(name);
      }
    }
  }
}
