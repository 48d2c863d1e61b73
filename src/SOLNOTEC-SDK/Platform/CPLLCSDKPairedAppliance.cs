/*
 * Pairs an appliance device with a CPLLCSDKDeviceAppliance entity that does the device-specific
 * work. Link copies the device name and routes the entity's logging and exceptions through this
 * extension. A successful configuration apply rebuilds the entity's attributes, actions and
 * events, then raises the definition change and notifies onApplied. Update, onInitialize and
 * onUpdate forward straight to the entity, and activityFor maps activity names to action IDs and
 * labels.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
  public partial class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
  {
    #region Attributes

    /// <summary>
    /// Replaced on every updateDevice call.
    /// </summary>
    private SOLNOTECApplianceDevice _device;

    /// <summary>
    /// Every lifecycle call in this class forwards to this entity.
    /// </summary>
    private CPLLCSDKDeviceAppliance _entity;

    #endregion

    #region Delegates

    /// <summary>
    /// Applied handler with ability to pass this object
    /// </summary>
    public Action<CPLLCSDKPairedAppliance> onApplied;

    #endregion

    #region Properties

    private SOLNOTECApplianceDevice Device
    {
      get { return _device; }
      set { _device = value; }
    }

    private CPLLCSDKDeviceAppliance Entity
    {
      get { return _entity; }
      set { _entity = value; }
    }

    #endregion

    #region Overrides

    public override string ToString()
    {
      return $"SOLNOTEC.Platform.CPLLCSDKPairedAppliance: {Device.Name}";
    }

    /// <summary>
    /// The input is lowercased and underscores are removed before matching, so "ECO_NIGHT_WASH"
    /// becomes "econightwash" and maps to ecoAutoNightWash. Null, empty or unknown input sets both
    /// outputs to "UNDEF". Both "standby" and "power" map to powerOn.
    /// </summary>
    static void activityFor(string act, out string actID, out string actLabel)
    {
      string selection = (act ?? string.Empty).ToLowerInvariant().Replace("_", string.Empty);
      switch (selection)
      {
        case "off":
          actID = "powerOff";
          actLabel = "Turn Off";
          break;
        case "standby":
        case "power":
          actID = "powerOn";
          actLabel = "Turn On";
          break;
        case "eco":
          actID = "ecoMode";
          actLabel = "ECO Mode";
          break;
        case "econightwash":
        case "ecoautonightwash":
          actID = "ecoAutoNightWash";
          actLabel = "ECO Auto Night Wash";
          break;
        case "netflix":
          actID = "netflix";
          actLabel = "Netflix";
          break;
        case "youtube":
          actID = "youTube";
          actLabel = "YouTube";
          break;
        default: actID = actLabel = "UNDEF";
          break;
      }
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"CPLLCSDKPairedAppliance-{Device.Name}.UpdateDevice");

      // This is a direct cast, so a device of any other type throws InvalidCastException.
      Device = (SOLNOTECApplianceDevice)device;
    }

    public override void Link()
    {
      onConsole?.Invoke($"{ToString()}.Link : {isTesting}");

      // The name is taken from the device before the entity links.
      _name = Device.Name;

      Entity.onConsole = toConsole;
      Entity.onException = onException;

      Entity.Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"{ToString()}.ApplyConfigurationItems : {action}, {stepId}");

      // The Platform step is not applied here and returns null.
      if (stepId == "Platform")
      {
        return null;
      }

      base.ApplyConfigurationItems(action, stepId, values);

      // The entity is rebuilt only when the base reported no errors. Attributes are read first,
      // and actions and events are established before initialization and the definition change.
      if (errors.Count == 0)
      {
        Entity.RetrieveAttributes();
        // create actions
        Entity.establishActions();
        // create events
        Entity.establishEvents();
        // handle device inputs
        Entity.handleInitialization();
        // raise signals
        base.RaiseDefinitionChangedEvent();

        onEnd();

        // Runs last, after onEnd, so a listener sees the fully rebuilt extension.
        onApplied?.Invoke(this);
      }

      return handleApplyConfigurationItemsReturn();
    }

    public override void Update()
    {
      Entity.update();
    }

    public override void onInitialize()
    {
      Entity.updateUIInitialize();
    }

    public override void onUpdate()
    {
      Entity.updateUI();
    }

    /// <summary>
    /// Query whether alert is established
    /// </summary>
    /// <param name="name">Name of alert event</param>
    /// <returns>True if alert is established else false</returns>
    public bool alert(string name)
    {
      onConsole?.Invoke($"CPLLCSDKPairedAppliance-{Device.Name}.alert: {name}");

      return Entity.alert(name);
    }

    #endregion
  }
}
