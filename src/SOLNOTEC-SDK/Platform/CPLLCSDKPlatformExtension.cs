/*
 * Holds one paired device's configuration values, actions, events and properties, and reports
 * changes to the host through onChanged and onEvent. Values, properties, actions and events each
 * sit in their own dictionary, which is locked whenever it is read or written.
 * ApplyConfigurationItems keeps the applied values whose id appears among the
 * ConfigurationController's definition items and refuses the rest. getValue reads a kept value
 * back, or falls back to the item's Default. updateDevice sets Device and Link then takes the name
 * from it; the remaining overridables are empty hooks, and console and exception output go through
 * the owning platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
  /// <summary>
  /// A device paired to the host by a platform: its configuration, actions, events and state
  /// </summary>
  public class CPLLCSDKPlatformExtension : IPlatformExtension, ICPLLCOwner
  {
    #region Attributes

    /// <summary>
    /// Console and exception output are forwarded through this platform on every call, so it has to
    /// be set before either is used.
    /// </summary>
    private readonly CPLLCSDKPlatform owner;

    /// <summary>
    /// _module and _name prefix every console line as "module-name.Method"; Link sets _name.
    /// </summary>
    protected string _module = string.Empty;

    protected string _name = string.Empty;

    protected bool isTesting;

    /// <summary>
    /// Dispose invokes this if it is set; otherwise Dispose only logs.
    /// </summary>
    protected Action disposeWrapper;

    /// <summary>
    /// Items refused by the last apply
    /// </summary>
    protected readonly Dictionary<string, string> errors = new Dictionary<string, string>();

    /// <summary>
    /// Applied configuration values as strings, keyed by item id. The lock on this dictionary also
    /// covers the errors written during an apply.
    /// </summary>
    private readonly Dictionary<string, string> values = new Dictionary<string, string>();

    private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

    /// <summary>
    /// Each action id maps to a label and a delegate; only the labels leave through Actions.
    /// </summary>
    private readonly Dictionary<string, (string label, Action<string[]> run)> actions = new Dictionary<string, (string label, Action<string[]> run)>();

    private readonly Dictionary<string, string> events = new Dictionary<string, string>();

    #endregion

    #region Constructors

    public CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
    {
      this.owner = owner;
      ID = id;
    }

    #endregion

    #region Properties

    public string ID { get; }

    public string Name => _name;

    public SOLNOTECBaseDevice Device { get; protected set; }

    protected ICPLLCOwner Base { get; set; }

    /// <summary>
    /// What the host is handed when it is told of a change
    /// </summary>
    protected IPlatformExtension Entity { get; set; }

    public CPLLCSDKSettings Settings { get; set; } = new CPLLCSDKSettings();

    public DeviceUxCategory UxCategory { get; protected set; }

    public DataDrivenConfigurationController ConfigurationController { get; set; }

    /// <summary>
    /// A copy taken under the lock, so a caller can enumerate it while setProperty writes.
    /// </summary>
    public IReadOnlyDictionary<string, string> Properties { get { lock (properties) return new Dictionary<string, string>(properties); } }

    public IReadOnlyDictionary<string, string> Actions { get { lock (actions) return actions.ToDictionary(action => action.Key, action => action.Value.label); } }

    public IReadOnlyDictionary<string, string> Events { get { lock (events) return new Dictionary<string, string>(events); } }

    public Action<IPlatformExtension> onChanged { get; set; }

    public Action<IPlatformExtension, string> onEvent { get; set; }

    /// <summary>
    /// Read from the owner on every use, so a delegate replaced on the platform takes effect here
    /// at once.
    /// </summary>
    protected Action<string> onConsole => owner.onConsole;

    #endregion

    #region Console

    protected void toConsole(string text)
    {
      onConsole?.Invoke(text);
    }

    protected void onException(string text, Exception e)
    {
      owner.onException(text, e);
    }

    #endregion

    #region Configuration

    /// <summary>
    /// Keep the values the host applied; an item the device does not have is refused
    /// </summary>
    protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"{_module}-{_name}.ApplyConfigurationItems : {action}, {stepId}");

      // Without a controller, items is null and every applied key is refused.
      var items = ConfigurationController?.Args.Definition.Items;
      lock (this.values)
      {
        // Cleared on each call, so errors lists only the last apply's refusals. Example: items "a"
        // and "b", applied {a: "1", z: "2"} gives values["a"] = "1" and errors["z"] = "unknown
        // item".
        errors.Clear();
        // A null dictionary counts as empty, so nothing is refused and null is returned.
        foreach (var value in values ?? new Dictionary<string, DriverEntityValue?>())
        {
          if (items == null || !items.Any(item => item.Id == value.Key))
          {
            errors[value.Key] = "unknown item";
          }
          else
          {
            // A null value is stored as an empty string, so getValue returns "" instead of the
            // item's Default.
            this.values[value.Key] = value.Value?.ToString() ?? string.Empty;
          }
        }
      }
      return handleApplyConfigurationItemsReturn();
    }

    protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
    {
      // Null means nothing was refused; the copy keeps later applies from changing the returned
      // object.
      return errors.Count == 0 ? null : new ConfigurationItemErrors(new Dictionary<string, string>(errors));
    }

    public string getValue(string key)
    {
      lock (values)
      {
        if (values.TryGetValue(key, out string value))
        {
          return value;
        }
      }
      // Returns "" when there is no controller, no item with this id, or a null Default.
      return ConfigurationController?.Args.Definition.Items.FirstOrDefault(item => item.Id == key)?.Default ?? string.Empty;
    }

    #endregion

    #region Host

    public void addAction(string id, string label, Action<string[]> run)
    {
      lock (actions)
      {
        // An existing id has its label and delegate replaced.
        actions[id] = (label, run);
      }
    }

    public bool run(string action, params string[] args)
    {
      onConsole?.Invoke($"{_module}-{_name}.run : {action}");

      Action<string[]> run;
      lock (actions)
      {
        // A null action name is looked up as "" instead of reaching the dictionary as a null key.
        run = actions.TryGetValue(action ?? string.Empty, out var entry) ? entry.run : null;
      }
      // The delegate runs outside the lock, so a slow action does not block other threads. Null
      // args are passed on as an empty array.
      run?.Invoke(args ?? new string[0]);
      return run != null;
    }

    public void addEvent(string id, string label)
    {
      lock (events)
      {
        events[id] = label;
      }
    }

    public bool raiseEvent(string id)
    {
      onConsole?.Invoke($"{_module}-{_name}.raiseEvent : {id}");

      string label;
      lock (events)
      {
        if (!events.TryGetValue(id, out label))
        {
          return false;
        }
      }
      // The handler gets the label, not the id, together with Entity when that is set.
      onEvent?.Invoke(Entity ?? this, label);
      return true;
    }

    public void setProperty(string id, string value)
    {
      lock (properties)
      {
        // Setting the same value again returns here without calling onChanged.
        if (properties.TryGetValue(id, out string old) && old == value)
        {
          return;
        }
        properties[id] = value;
      }
      onChanged?.Invoke(Entity ?? this);
    }

    protected void RaiseDefinitionChangedEvent()
    {
      onConsole?.Invoke($"{_module}-{_name}.RaiseDefinitionChangedEvent");

      // Notifies on every call, unlike setProperty.
      onChanged?.Invoke(Entity ?? this);
    }

    /// <summary>
    /// Configuration done: show the device's first state
    /// </summary>
    protected void onEnd()
    {
      onConsole?.Invoke($"{_module}-{_name}.onEnd");

      onInitialize();
    }

    #endregion

    #region Overridables

    public virtual void updateDevice(SOLNOTECBaseDevice device)
    {
      Device = device;
    }

    public virtual void Link()
    {
      // The name falls back to ID when there is no device or its name is null.
      _name = Device?.Name ?? ID;
    }

    public virtual void Update() { }

    public virtual void onInitialize() { }

    public virtual void onUpdate() { }

    public virtual void Trigger(string user) { }

    public void Dispose()
    {
      onConsole?.Invoke($"{_module}-{_name}.Dispose");

      disposeWrapper?.Invoke();
    }

    #endregion
  }
}
