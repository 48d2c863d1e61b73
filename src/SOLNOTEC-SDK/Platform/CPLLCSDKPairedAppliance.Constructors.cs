/*
 * Pairs an appliance. The object serves as its own base and entity, and its settings mark it a
 * remote device with actions and events. The cover type is kept unless it is empty, in which case
 * it becomes "Appliance". Each mapped activity becomes an action entry, then the appliance entity
 * is built and sets up its configuration and first properties.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
  public partial class CPLLCSDKPairedAppliance
  {
    #region Constructors

    public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device, bool testing = false) : base(owner, device.ID)
    {
      base.Device = device;
      Device = device;

      Base = this;
      base.Entity = this;

      disposeWrapper = disposeSelf;

      _module = "CPLLCSDKPairedAppliance";

      isTesting = testing;
      Settings.isTesting = testing;

      UxCategory = DeviceUxCategory.Remote;
      Settings.ui = "Appliance";
      Settings.isDevice = true;
      Settings.coverType = String.IsNullOrEmpty(Settings.coverType) ? "Appliance" : Settings.coverType;
      Settings.hasActions = true;
      Settings.hasEvents = true;

      // Each known activity becomes an action
      var activities = new List<string[]>();
      foreach (var act in Device.activities)
      {
        activityFor(act, out string actID, out string actLabel);
        // Activities that activityFor maps to "UNDEF" get no action. Each kept entry holds id,
        // label and the activity text later passed to setActivity.
        if (actID != "UNDEF")
        {
          activities.Add(new[] { actID, actLabel, act });
        }
      }
      Entity = new CPLLCSDKDeviceAppliance(Base, Device, activities);

      Entity.establishAttributes(ApplyConfigurationItems);
      Entity.establishProperties();
    }

    #endregion

    #region Implementations

    void disposeSelf()
    {
      Entity?.Dispose();
    }

    #endregion
  }
}
