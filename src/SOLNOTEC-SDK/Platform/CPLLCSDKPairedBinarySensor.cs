/*
 * Pairs a relay device with a CPLLCSDKDeviceRelay entity for binary-sensor use. Link names the
 * extension and wires the entity's logging. A successful configuration apply rebuilds the entity,
 * refreshes its state, raises the definition change and then starts a poll if the relay has
 * polling. Update and the UI hooks forward to the entity.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
  public partial class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
  {
    #region Attributes

    private SOLNOTECRelayDevice _relay;

    private CPLLCSDKDeviceRelay _entity;

    #endregion

    #region Properties

    private SOLNOTECRelayDevice Relay
    {
      get { return _relay; }
      set { _relay = value; }
    }

    private CPLLCSDKDeviceRelay Entity
    {
      get { return _entity; }
      set { _entity = value; }
    }

    #endregion

    #region Overrides

    public override string ToString()
    {
      return $"SOLNOTEC.Platform.CPLLCSDKPairedBinarySensor: {Relay.Name}";
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"CPLLCSDKPairedBinarySensor-{Relay.Name}.UpdateDevice");

      // This is a direct cast, so a device that is not a SOLNOTECRelayDevice throws
      // InvalidCastException.
      Relay = (SOLNOTECRelayDevice)device;
    }

    public override void Link()
    {
      onConsole?.Invoke($"{ToString()}.Link : {isTesting}");

      _name = Relay.Name;

      Entity.onConsole = toConsole;
      Entity.onException = onException;

      Entity.Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"{ToString()}.ApplyConfigurationItems : {action}, {stepId}");

      if (stepId == "Platform")
      {
        return null;
      }

      base.ApplyConfigurationItems(action, stepId, values);

      // The rebuild is skipped when the base reported any configuration errors.
      if (errors.Count == 0)
      {
        Entity.RetrieveAttributes();
        // create actions
        Entity.establishActions();
        // create events
        Entity.establishEvents();
        // handle device inputs
        Entity.handleInitialization();

        // The entity state is refreshed before the definition change is raised, unlike the other
        // paired extensions.
        Entity.update();
        // raise signals
        base.RaiseDefinitionChangedEvent();

        onEnd();

        // One poll runs after a successful apply, but only when the relay has polling.
        if (Relay.hasPolling == true)
        {
          Relay.pollingUpdate();
        }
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

    #endregion
  }
}
