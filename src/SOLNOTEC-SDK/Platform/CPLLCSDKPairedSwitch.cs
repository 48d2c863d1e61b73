/*
 * Pairs a relay with the host as a switch, or as a light when the platform's as-lights value
 * parses as true. That choice is fixed at construction and sets the UX category, the UI name, the
 * default cover type and whether a light wrapper goes to the relay entity. After a clean
 * configuration apply, it retrieves attributes, establishes the entity's actions and events, and
 * initializes it.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
  /// <summary>
  /// A relay as a switch; as a light when the platform's as-lights item is set
  /// </summary>
  public class CPLLCSDKPairedSwitch : CPLLCSDKPlatformExtension
  {
    #region Attributes

    /// <summary>
    /// updateDevice replaces this field, while the entity and light keep the relay given at
    /// construction.
    /// </summary>
    private SOLNOTECRelayDevice _relay;

    private readonly SOLNOTECRelayAsLight _light;

    private readonly CPLLCSDKDeviceRelay _entity;

    #endregion

    #region Constructors

    public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice relay, bool testing, string coverType, string textClose, string uiTitle) : base(owner, relay.ID)
    {
      base.Device = relay;
      _relay = relay;

      Base = this;
      base.Entity = this;

      _module = "CPLLCSDKPairedSwitch";

      isTesting = testing;
      Settings.isTesting = testing;

      // A missing cio, a missing value, or text other than true or false leaves asLights false.
      bool.TryParse(owner.cio?.getString(CPLLCIO.propAsLights), out bool asLights);
      if (asLights)
      {
        _light = new SOLNOTECRelayAsLight(relay);
      }

      UxCategory = asLights ? DeviceUxCategory.Light : DeviceUxCategory.Switch;
      Settings.ui = asLights ? "Light" : "Switch";
      Settings.isDevice = true;
      // The cover type defaults to "Light" or "Switch", and the close text to the cover type.
      Settings.coverType = coverType ?? Settings.ui;
      Settings.textClose = textClose ?? Settings.coverType;
      Settings.uiTitle = uiTitle ?? string.Empty;
      Settings.hasActions = true;
      _entity = new CPLLCSDKDeviceRelay(Base, relay, _light);

      _entity.establishAttributes(ApplyConfigurationItems);
      _entity.establishProperties();
    }

    #endregion

    #region Overrides

    public override string ToString()
    {
      return $"SOLNOTEC.Platform.CPLLCSDKPairedSwitch: {_relay.Name}";
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"CPLLCSDKPairedSwitch-{_relay.Name}.UpdateDevice");

      _relay = (SOLNOTECRelayDevice)device;
    }

    public override void Link()
    {
      onConsole?.Invoke($"{ToString()}.Link : {isTesting}");

      _name = _relay.Name;

      _entity.onConsole = toConsole;
      _entity.onException = onException;

      _entity.Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"{ToString()}.ApplyConfigurationItems : {action}, {stepId}");

      // Platform-step applies return no errors and do nothing here.
      if (stepId == "Platform")
      {
        return null;
      }

      base.ApplyConfigurationItems(action, stepId, values);

      // If any item was refused, nothing is established and the errors go back to the host.
      if (errors.Count == 0)
      {
        _entity.RetrieveAttributes();
        _entity.establishActions();
        _entity.establishEvents();
        _entity.handleInitialization();
        base.RaiseDefinitionChangedEvent();

        onEnd();
      }

      return handleApplyConfigurationItemsReturn();
    }

    public override void Update()
    {
      _entity.update();
    }

    public override void onInitialize()
    {
      _entity.updateUIInitialize();
    }

    public override void onUpdate()
    {
      _entity.updateUI();
    }

    #endregion
  }
}
