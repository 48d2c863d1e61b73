using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
  /// <summary>
  /// A configuration value applied by the host
  /// </summary>
  public class CPLLCIOValue
  {
    public string Value;

    /// <summary>
    /// True when the last apply changed it
    /// </summary>
    public bool Changed;
  }

  /// <summary>
  /// Builds a platform's configuration definition and reads its applied values
  /// </summary>
  public class CPLLCIO
  {
    #region Attributes

    public const string propAsLights = "asLights";

    public Action<string> onConsole;

    public Action<string, Exception> onException;

    /// <summary>
    /// Shared with the owner. getString locks it, while the defaults are written without a lock.
    /// </summary>
    private readonly Dictionary<string, CPLLCIOValue> prev;

    private readonly Dictionary<string, string> defaults;

    /// <summary>
    /// Items added before the first addStep get no named step.
    /// </summary>
    private string step = string.Empty;

    #endregion

    #region Constructors

    public CPLLCIO(Dictionary<string, CPLLCIOValue> prev, Dictionary<string, string> defaults)
    {
      this.prev = prev;
      this.defaults = defaults;
    }

    #endregion

    #region Properties

    public DataDrivenConfigurationControllerArgs Args { get; } = new DataDrivenConfigurationControllerArgs();

    public DataDrivenConfigurationController ConfigurationController { get; set; }

    #endregion

    #region Definition

    /// <summary>
    /// Items added from now on belong to this step
    /// </summary>
    public void addStep(string id)
    {
      onConsole?.Invoke($"CPLLCIO.addStep : {id}");

      step = id;
      Args.Definition.Steps.Add(id);
    }

    /// <summary>
    /// Read-only link to the manual
    /// </summary>
    public void addManual(string url)
    {
      addString("manual", "Manual", "Where the manual is", url, false, true);
    }

    public void addString(string key, string label, string hint, string value, bool required, bool readOnly)
    {
      onConsole?.Invoke($"CPLLCIO.addString : {key}");

      // Also recorded in defaults, so getString falls back to it until a value is applied. Adding
      // the same key twice overwrites the default but adds a second item.
      defaults[key] = value;
      Args.Definition.Items.Add(new ConfigurationItem { Id = key, Label = label, Hint = hint, Default = value, Step = step, Required = required, ReadOnly = readOnly });
    }

    /// <summary>
    /// Yes or no: pair relays as lights
    /// </summary>
    public void addAsLights()
    {
      onConsole?.Invoke("CPLLCIO.addAsLights");

      // Stored as the text of bool.FalseString, with the choices False and True.
      defaults[propAsLights] = bool.FalseString;
      Args.Definition.Items.Add(new ConfigurationItem { Id = propAsLights, Label = "Relays as lights", Hint = "Pair relays as lights", Default = bool.FalseString, Choices = new[] { bool.FalseString, bool.TrueString }, Step = step });
    }

    /// <summary>
    /// Give each item that has no value its default
    /// </summary>
    public static void fillIn(List<ConfigurationItem> items)
    {
      foreach (var item in items)
      {
        // Only null values are replaced; values that are already set are kept.
        item.Value = item.Value ?? item.Default;
      }
    }

    #endregion

    #region Values

    /// <summary>
    /// The applied value, or else the default
    /// </summary>
    public string getString(string key)
    {
      onConsole?.Invoke($"CPLLCIO.getString : {key}");

      lock (prev)
      {
        // An applied value is returned even when it is null. The default is used only for keys
        // never applied, and null is returned when there is neither.
        if (prev.TryGetValue(key, out CPLLCIOValue value))
        {
          return value.Value;
        }
      }
      return defaults.TryGetValue(key, out string text) ? text : null;
    }

    #endregion
  }
}
