using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
  public partial class CPLLCSDKPairedButtonList
  {
    #region Constructors

    /// <param name="title">Label of the press action</param>
    /// <param name="choices">What each button's choice can be</param>
    /// <param name="item">Label of each button's data</param>
    /// <param name="number">Number of buttons</param>
    public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string title, string[] choices, string item, int number, bool testing) : base(owner, device.ID)
    {
      base.Device = device;
      Device = device;

      Base = this;
      base.Entity = this;

      _module = "CPLLCSDKPairedButtonList";

      isTesting = testing;
      Settings.isTesting = testing;

      UxCategory = DeviceUxCategory.Remote;
      Settings.ui = "Remote";
      Settings.isDevice = true;
      // Always "Button"; any cover type that is already set is overwritten.
      Settings.coverType = "Button";
      Settings.hasActions = true;
      // Settings must be final before this line, because the button list reads
      // owner.Settings.coverType while it builds its list.
      Entity = new CPLLCSDKDeviceButtonList(Base, Device, item, number, title, choices);

      Entity.establishAttributes(ApplyConfigurationItems);
      Entity.establishProperties();
    }

    #endregion
  }
}
