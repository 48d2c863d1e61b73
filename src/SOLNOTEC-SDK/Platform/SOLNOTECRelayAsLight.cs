using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
  #region SOLNOTECRelayAsLight

  public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
  {
    #region Attributes

    private SOLNOTECRelayDevice _relay;

    #endregion

    #region Constructors

    public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay) : base()
    {
      Relay = relay;

      ID = relay.ID;
      Name = relay.Name;
      Manufacturer = relay.Manufacturer;
      Model = relay.Model;
      SerialNumber = relay.SerialNumber;
      Address = relay.Address;
      hasPolling = relay.hasPolling;
      pollingSeconds = relay.pollingSeconds;
      pollingMin = relay.pollingMin;
      pollingMax = relay.pollingMax;
      isDimmable = false;
      // The light counts as initialized at once, because its state is copied from the relay by the
      // sync call below.
      isInitialized = true;
      onConsole = relay.onConsole;

      sync();
    }

    #endregion

    #region Properties

    public SOLNOTECRelayDevice Relay
    {
      get { return _relay; }
      private set { _relay = value; }
    }

    #endregion

    #region Implementations

    public void sync()
    {
      onConsole?.Invoke($"SOLNOTECRelayAsLight-{Relay.Name}.sync : {Relay.isOn}");

      Name = Relay.Name;

      isOn = Relay.isOn;

      isAvailable = Relay.isAvailable;

      I = Relay.isOn ? 1 : 0;
    }

    public override void setOn()
    {
      onConsole?.Invoke($"SOLNOTECRelayAsLight-{Name}.setOn");

      Relay.setOn();
    }

    public override void setOff()
    {
      onConsole?.Invoke($"SOLNOTECRelayAsLight-{Name}.setOff");

      Relay.setOff();
    }

    public override void setI()
    {
      onConsole?.Invoke($"SOLNOTECRelayAsLight-{Name}.setI : {I}");

      if (I > 0)
      {
        Relay.setOn();
      }
      else
      {
        Relay.setOff();
      }
    }

    public override void pollingUpdate()
    {
      onConsole?.Invoke($"SOLNOTECRelayAsLight-{Name}.pollingUpdate");

      Relay.pollingUpdate();
    }

    #endregion
  }

  #endregion
}
