/*
 * Presents a single button device as a sensor-style paired extension. The constructor makes this
 * object both Base and base Entity, fixes the sensor settings, creates the CPLLCSDKDeviceButton
 * entity and hands it ApplyConfigurationItems as its callback. Trigger fires the entity's event. A
 * successful configuration apply rebuilds the entity, raises the definition change and polls once
 * when the device has polling. Disposal goes through disposeSelf to the entity.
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
  public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
  {
    #region Attributes

    private SOLNOTECButtonDevice _device;

    private CPLLCSDKDeviceButton _entity;

    #endregion

    #region Constructors

    public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing=false) : base(owner, device.ID)
    {
      // The device is stored both in the base and in this class's private Device property.
      base.Device = device;
      Device = device;

      Base = this;
      base.Entity = this;

      // Disposal is routed through disposeSelf so that the entity is disposed too.
      disposeWrapper = disposeSelf;
      
      _module = "CPLLCSDKPairedButton";

      isTesting = testing;
      Settings.isTesting = testing;

      UxCategory = DeviceUxCategory.Sensor;
      Settings.ui = "Sensor";
      Settings.isDevice = true;
      // A cover type already present is kept and only an empty one defaults to "Sensor". textClose
      // then mirrors the result.
      Settings.coverType = String.IsNullOrEmpty(Settings.coverType) ? "Sensor" : Settings.coverType;
      Settings.textClose = Settings.coverType;
      Settings.promptScreen = true;
      Settings.promptClick = false;
      Settings.promptFields = false;
      Settings.promptPin = false;
      Settings.promptAuto = false;
      Settings.promptFeedback = false;
      Settings.promptTileOnly = false;
      Settings.promptPolling = false;
      Settings.promptIcons = false;
      Settings.defClick = true;
      Settings.defFeedback = false;
      Settings.defHome = false;
      Settings.defRoom = true;
      Settings.defTileOnly = true;
      // Stored as text, so the value is "False".
      Settings.defAuto = false.ToString();
      Settings.hasActions = true;
      Settings.hasEvents = true;
      Settings.hasClick = true;
      Settings.hasTileOnly = true;
      Settings.hasPin = false;
      // The entity is created after Base and Settings are assigned, and receives Base and the
      // device.
      Entity = new CPLLCSDKDeviceButton(Base, Device);

      // ApplyConfigurationItems is passed in as the callback for the entity's attributes.
      Entity.establishAttributes(ApplyConfigurationItems);
      Entity.establishProperties();
    }

    #endregion

    #region Properties

    private SOLNOTECButtonDevice Device
    {
      get { return _device; }
      set { _device = value; }
    }

    private CPLLCSDKDeviceButton Entity
    {
      get { return _entity; }
      set { _entity = value; }
    }

    #endregion

    #region Overrides

    public override string ToString()
    {
      return $"SOLNOTEC.Platform.CPLLCSDKPairedButton: {Device.Name}";
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"CPLLCSDKPairedButton-{Device.Name}.UpdateDevice");

      // This is a direct cast, so a device of any other type throws InvalidCastException.
      Device = (SOLNOTECButtonDevice)device;
    }

    public override void Link()
    {
      onConsole?.Invoke($"{ToString()}.Link : {isTesting}");

      _name = Device.Name;

      Entity.onConsole = toConsole;
      Entity.onException = onException;

      Entity.Link();
    }

    public override void Trigger(string user)
    {
      onConsole?.Invoke($"CPLLCSDKPairedButton-{Device.Name}.Trigger : {user}");

      // The user argument is only logged; the entity raises the event.
      Entity.triggerEvent();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"{ToString()}.ApplyConfigurationItems : {action}, {stepId}");

      if (stepId == "Platform")
      {
        return null;
      }

      base.ApplyConfigurationItems(action, stepId, values);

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

        // One poll runs after a successful apply, but only when the device has polling.
        if (Device.hasPolling == true)
        {
          Device.pollingUpdate();
        }
      }

      return handleApplyConfigurationItemsReturn();
    }

    public override void onInitialize()
    {
      Entity.updateUIInitialize();
    }

    public override void onUpdate()
    {
      Entity.updateUI();
    }

    void disposeSelf()
    {
      // Null-conditional, so disposing before the entity exists does nothing.
      Entity?.Dispose();
    }

    #endregion
  }
}
