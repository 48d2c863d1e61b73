/*
 * Pairs a list-of-buttons device with a CPLLCSDKDeviceButtonList entity. Link wires the entity's
 * logging and its button callback, so a press in the entity calls buttonPressed, which passes the
 * index and the entity's values for it to the device. press lets platform code drive the entity
 * directly. A successful configuration apply rebuilds the entity and raises the definition change,
 * with no polling step.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
  public partial class CPLLCSDKPairedButtonList : CPLLCSDKPlatformExtension
  {
    #region Attributes

    private SOLNOTECListButtonsDevice _device;

    private CPLLCSDKDeviceButtonList _entity;

    #endregion

    #region Constructors

    /// <summary>
    /// Short form that forwards "Sensor", null for both following arguments, 10 and the testing
    /// flag to the full constructor.
    /// </summary>
    public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, bool testing = false) : this(owner, device, "Sensor", null, null, 10, testing)
    {
    }

    #endregion

    #region Properties

    private SOLNOTECListButtonsDevice Device
    {
      get { return _device; }
      set { _device = value; }
    }

    private CPLLCSDKDeviceButtonList Entity
    {
      get { return _entity; }
      set { _entity = value; }
    }

    #endregion

    #region Overrides

    public override string ToString()
    {
      return $"SOLNOTEC.Platform.CPLLCSDKPairedButtonList: {Device.Name}";
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"CPLLCSDKPairedButtonList-{Device.Name}.UpdateDevice");

      // This is a direct cast, so a device of any other type throws InvalidCastException.
      Device = (SOLNOTECListButtonsDevice)device;
    }

    public override void Link()
    {
      onConsole?.Invoke($"{ToString()}.Link : {isTesting}");

      _name = Device.Name;

      Entity.onConsole = toConsole;
      Entity.onException = onException;
      // Must be set before the entity links, so button presses reach buttonPressed.
      Entity.onButtonPressed = buttonPressed;

      Entity.Link();
    }

    void buttonPressed(int index)
    {
      onConsole?.Invoke($"{ToString()}.Triggered : {Device.Name}, {index}");

      // The device receives the same index together with whatever values the entity holds for that
      // index.
      Device.setPress(index, Entity.getValues(index));
    }

    /// <summary>
    /// Perform button press
    /// </summary>
    /// <param name="index"></param>
    public void press(int index)
    {
      onConsole?.Invoke($"{ToString()}.press : {Device.Name}, {index}");
      
      Entity.press(index);
    }

   protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"{ToString()}.ApplyConfigurationItems : {action}, {stepId}");

      if (stepId == "Platform")
      {
        return null;
      }

      base.ApplyConfigurationItems(action, stepId, values);

      // The rebuild is skipped when the base reported configuration errors; unlike the single
      // button, no poll follows.
      if (errors.Count == 0)
      {
        Entity.RetrieveAttributes();
        // create actions
        Entity.establishActions();
        // create events
        Entity.establishEvents();
        // handle device inputs
        Entity.handleInitialization();

        base.RaiseDefinitionChangedEvent();

        onEnd();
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

    #endregion
  }
}
