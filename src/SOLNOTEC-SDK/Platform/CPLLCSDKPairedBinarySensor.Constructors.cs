/*
 * Pairs a relay as a sensor device with events, wrapping it in a relay entity without a light. The
 * entity then sets up its configuration and first properties.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
  public partial class CPLLCSDKPairedBinarySensor
  {
    #region Constructors

    public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice relay, bool testing, string coverType, string textClose) : base(owner, relay.ID)
    {
      base.Device = relay;
      Relay = relay;

      Base = this;
      base.Entity = this;

      _module = "CPLLCSDKPairedBinarySensor";

      isTesting = testing;
      Settings.isTesting = testing;

      UxCategory = DeviceUxCategory.Sensor;
      Settings.ui = "Sensor";
      Settings.isDevice = true;
      Settings.coverType = coverType ?? "Sensor";
      // The close text falls back to the already resolved cover type, so when both arguments are
      // null it becomes "Sensor".
      Settings.textClose = textClose ?? Settings.coverType;
      Settings.hasEvents = true;
      Entity = new CPLLCSDKDeviceRelay(Base, Relay);

      Entity.establishAttributes(ApplyConfigurationItems);
      Entity.establishProperties();
    }

    #endregion
  }
}
