/*
 * Pairs a device as a list of events. A button-list entity holds, for each event number, a
 * configured name and a text to match. After a clean apply of the configuration step, each event
 * with a non-empty text is declared as eventN under its configured name. match then raises those
 * events for messages containing their text.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
  /// <summary>
  /// Events, each configured with a name and the text that raises it when a received message holds it
  /// </summary>
  public class CPLLCSDKPairedEventList : CPLLCSDKPlatformExtension
  {
    #region Attributes

    private readonly CPLLCSDKDeviceButtonList _entity;

    private readonly int number;

    #endregion

    #region Constructors

    /// <param name="item">Label of each event's text</param>
    /// <param name="number">Number of events</param>
    public CPLLCSDKPairedEventList(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, string title, string item, int number, bool testing) : base(owner, device.ID)
    {
      base.Device = device;
      this.number = number;

      Base = this;
      base.Entity = this;

      _module = "CPLLCSDKPairedEventList";

      isTesting = testing;
      Settings.isTesting = testing;

      UxCategory = DeviceUxCategory.Sensor;
      Settings.ui = "Sensor";
      Settings.isDevice = true;
      Settings.coverType = "Event";
      Settings.uiTitle = title ?? string.Empty;
      Settings.hasEvents = true;
      // No title or choices are passed, so the entity adds no press action and configures only a
      // name and a data item per event.
      _entity = new CPLLCSDKDeviceButtonList(Base, device, item ?? "text to match", number);

      _entity.establishAttributes(ApplyConfigurationItems);
      _entity.establishProperties();
    }

    #endregion

    #region Implementations

    /// <summary>
    /// Raise each configured event whose text is in the received message
    /// </summary>
    /// <returns>How many matched</returns>
    public int match(string data)
    {
      onConsole?.Invoke($"{ToString()}.match : {data}");

      int matched = 0;
      for (int i = 1; i <= number; i++)
      {
        // Index 2 is the text. With event 3's text "ALARM", the message "ZONE ALARM" raises event3
        // and counts 1.
        var text = _entity.getValues(i)[2];
        // A null message is read as empty. An event counts only when raiseEvent reports it
        // established.
        if (text != string.Empty && (data ?? string.Empty).Contains(text) && raiseEvent($"event{i}"))
        {
          matched++;
        }
      }
      return matched;
    }

    #endregion

    #region Overrides

    public override string ToString()
    {
      return $"SOLNOTEC.Platform.CPLLCSDKPairedEventList: {Device.Name}";
    }

    public override void Link()
    {
      onConsole?.Invoke($"{ToString()}.Link : {isTesting}");

      _name = Device.Name;

      _entity.onConsole = toConsole;
      _entity.onException = onException;

      _entity.Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"{ToString()}.ApplyConfigurationItems : {action}, {stepId}");

      // Platform-step applies are answered with no errors and change nothing here.
      if (stepId == "Platform")
      {
        return null;
      }

      base.ApplyConfigurationItems(action, stepId, values);

      // Events are declared only when the base apply refused no item; otherwise the errors go
      // straight back.
      if (errors.Count == 0)
      {
        _entity.RetrieveAttributes();
        // each event with a text
        for (int i = 1; i <= number; i++)
        {
          var entry = _entity.getValues(i);
          if (entry[2] != string.Empty)
          {
            addEvent($"event{i}", entry[0]);
          }
        }
        _entity.handleInitialization();
        // Raised once the new events have been added.
        base.RaiseDefinitionChangedEvent();

        onEnd();
      }

      return handleApplyConfigurationItemsReturn();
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
