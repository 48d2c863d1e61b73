using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
  /// <summary>
  /// A driver that links to many devices and pairs each with the host
  /// </summary>
  public class CPLLCSDKPlatform : IDisposable
  {
    #region Attributes

    protected const string propIPTBL = "IPTBL";

    /// <summary>
    /// The delay is in seconds; linkAgain multiplies it by 1000, so a retry fires after 10000 ms.
    /// </summary>
    protected const int linkDelay = 10;

    protected internal Action<string> onConsole;

    protected bool isTesting;

    protected internal CPLLCIO cio;

    /// <summary>
    /// Values applied by the host, with their Changed flag
    /// </summary>
    protected readonly Dictionary<string, CPLLCIOValue> prev = new Dictionary<string, CPLLCIOValue>();

    /// <summary>
    /// Configuration items of the platform, with their defaults
    /// </summary>
    protected readonly Dictionary<string, string> defaults = new Dictionary<string, string>();

    /// <summary>
    /// Items refused by the last apply
    /// </summary>
    protected readonly Dictionary<string, string> errors = new Dictionary<string, string>();

    private readonly Dictionary<string, IPlatformExtension> paired = new Dictionary<string, IPlatformExtension>();

    private readonly SOLNOTECDebugSwitch debug;

    private readonly string module;

    private Timer retry;

    private bool disposed;

    /// <summary>
    /// The host is handed each device as it is paired
    /// </summary>
    public Action<IPlatformExtension> onPaired;

    #endregion

    #region Constructors

    public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string url)
    {
      this.module = module;
      device.URL = url;

      debug = new SOLNOTECDebugSwitch(GetType().Assembly, module, false);
      debug.onChanged = isOn => handleDebug();
      debug.onException = onException;
      debug.Start();

      isTesting = debug.isOn;
      // Console tracing is on only while the debug switch is on; handleDebug keeps it in step
      // afterwards.
      onConsole = debug.isOn ? print : null;
    }

    #endregion

    #region Properties

    public DataDrivenConfigurationController ConfigurationController { get; protected set; }

    #endregion

    #region Console

    private void print(string text)
    {
      CrestronConsole.PrintLine($"{module}: {text}");
    }

    protected void toConsole(string text)
    {
      onConsole?.Invoke(text);
    }

    protected internal void onException(string text, Exception e)
    {
      print($"{text} : {e.Message}");
    }

    protected void onError(string text)
    {
      print(text);
    }

    /// <summary>
    /// Console tracing follows the debug switch
    /// </summary>
    protected virtual void handleDebug()
    {
      onConsole = debug.isOn ? print : null;

      onConsole?.Invoke($"{module}.handleDebug : {debug.isOn}");
    }

    #endregion

    #region Configuration

    /// <summary>
    /// Keep the values the host applied in prev; an item the platform does not have is refused
    /// </summary>
    protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"{module}.ApplyConfigurationItems : {action}, {stepId}");

      lock (prev)
      {
        // Errors and Changed flags are reset on every apply, so Changed marks only the items in
        // this apply whose text is new or differs from the last one.
        errors.Clear();
        foreach (var value in prev.Values)
        {
          value.Changed = false;
        }
        // A null dictionary applies nothing and returns no errors.
        foreach (var value in values ?? new Dictionary<string, DriverEntityValue?>())
        {
          if (!defaults.ContainsKey(value.Key))
          {
            // An unknown item is recorded but does not stop the other items from being kept.
            errors[value.Key] = "unknown item";
            continue;
          }
          // A null value is kept as an empty string.
          string text = value.Value?.ToString() ?? string.Empty;
          prev.TryGetValue(value.Key, out CPLLCIOValue old);
          prev[value.Key] = new CPLLCIOValue { Value = text, Changed = old == null || old.Value != text };
        }
      }
      return handleApplyConfigurationItemsReturn();
    }

    protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
    {
      // The errors are copied so the next Clear cannot alter a result already returned. Null means
      // every item was accepted.
      return errors.Count == 0 ? null : new ConfigurationItemErrors(new Dictionary<string, string>(errors));
    }

    #endregion

    #region Linking

    /// <summary>
    /// Linked: no further try is due
    /// </summary>
    protected void linkDone()
    {
      onConsole?.Invoke($"{module}.linkDone");

      // The paired lock also guards retry and disposed, so linkDone, linkAgain and Dispose never
      // interleave.
      lock (paired)
      {
        retry?.Dispose();
        retry = null;
      }
    }

    /// <summary>
    /// Try to link again later
    /// </summary>
    protected void linkAgain(Action link)
    {
      onConsole?.Invoke($"{module}.linkAgain");

      lock (paired)
      {
        // Once disposed, no new timer is created.
        if (disposed)
        {
          return;
        }
        retry?.Dispose();
        // This is a one-shot timer, because Timeout.Infinite gives no period. Disposing the
        // previous timer leaves at most one retry pending. link runs on a timer thread.
        retry = new Timer(state => link(), null, linkDelay * 1000, Timeout.Infinite);
      }
    }

    #endregion

    #region Pairing

    /// <summary>
    /// True when this very device is already paired
    /// </summary>
    protected bool filterPairedDevice(SOLNOTECBaseDevice device)
    {
      lock (paired)
      {
        // The check is by reference: a different object with the same ID counts as not paired, so
        // it goes on to replace the old one.
        return paired.TryGetValue(device.ID, out IPlatformExtension extension) && extension.Device == device;
      }
    }

    /// <summary>
    /// Keep the paired device by its ID, link it, apply its configuration and hand it to the host
    /// </summary>
    protected void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
    {
      onConsole?.Invoke($"{module}.establishPairedDevice : {device.ID}, {category}");

      IPlatformExtension old;
      lock (paired)
      {
        paired.TryGetValue(device.ID, out old);
        // A device with an ID already paired replaces the earlier extension in the map.
        paired[device.ID] = extension;
      }

      // Link and Apply run outside the lock. Apply is skipped when the extension has no
      // ConfigurationController.
      extension.Link();
      extension.ConfigurationController?.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Add, "Configuration", new Dictionary<string, DriverEntityValue?>());

      // The old extension is disposed only after the new one is linked and configured, and before
      // the host is told.
      if (old != null)
      {
        onPairedAgain(old, extension, device);
      }

      onPaired?.Invoke(extension);
    }

    /// <summary>
    /// A device was paired again: the old pairing goes
    /// </summary>
    protected virtual void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"{module}.onPairedAgain : {device?.ID}");

      old.Dispose();
    }

    /// <summary>
    /// Hand the device to its paired extension and update it
    /// </summary>
    protected void onUpdate(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"{module}.onUpdate : {device.ID}");

      IPlatformExtension extension;
      lock (paired)
      {
        paired.TryGetValue(device.ID, out extension);
      }
      // A device that was never paired is ignored.
      if (extension == null)
      {
        return;
      }
      // The device is handed over before Update, so Update and onUpdate work on the fresh object.
      extension.updateDevice(device);
      extension.Update();
      extension.onUpdate();
    }

    /// <summary>
    /// A list of devices ended: show each paired device's state
    /// </summary>
    protected void onEnd()
    {
      onConsole?.Invoke($"{module}.onEnd");

      List<IPlatformExtension> list;
      lock (paired)
      {
        // The list is a snapshot, so onUpdate runs outside the lock.
        list = paired.Values.ToList();
      }
      foreach (var extension in list)
      {
        extension.onUpdate();
      }
    }

    #endregion

    #region Dispose

    public virtual void Dispose()
    {
      onConsole?.Invoke($"{module}.Dispose");

      List<IPlatformExtension> list;
      lock (paired)
      {
        // disposed is set under the same lock linkAgain checks, so no retry is scheduled after
        // this point. The extensions are disposed outside the lock.
        disposed = true;
        retry?.Dispose();
        retry = null;
        list = paired.Values.ToList();
        paired.Clear();
      }
      foreach (var extension in list)
      {
        extension.Dispose();
      }
      debug.Dispose();
    }

    #endregion
  }
}
