using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// What every device entity holds: its owner, its device, and the steps of its pairing
  /// </summary>
  public class CPLLCSDKDevice : IDisposable
  {
    #region Attributes

    public Action<string> onConsole;

    public Action<string, Exception> onException;

    protected readonly ICPLLCOwner root;

    protected readonly SOLNOTECBaseDevice device;

    #endregion

    #region Constructors

    public CPLLCSDKDevice(ICPLLCOwner owner, SOLNOTECBaseDevice device)
    {
      root = owner;
      this.device = device;
    }

    #endregion

    #region Configuration

    /// <summary>
    /// The device's configuration items and controller
    /// </summary>
    public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
    {
      onConsole?.Invoke($"{device.Name}:establishAttributes");

      var args = new DataDrivenConfigurationControllerArgs();
      args.Definition.Steps.Add("Configuration");
      addAttributes(args.Definition.Items);
      root.ConfigurationController = new DelegateDataDrivenConfigurationController(args, apply);
    }

    protected virtual void addAttributes(List<ConfigurationItem> items) { }

    /// <summary>
    /// Read the applied configuration
    /// </summary>
    public virtual void RetrieveAttributes() { }

    #endregion

    #region Host

    public void establishProperties()
    {
      update();
    }

    /// <summary>
    /// The commands the host can run
    /// </summary>
    public virtual void establishActions() { }

    /// <summary>
    /// What the host is told
    /// </summary>
    public virtual void establishEvents() { }

    /// <summary>
    /// The device's state as the host shows it
    /// </summary>
    public virtual void update()
    {
      root.setProperty("available", device.isAvailable.ToString());
    }

    public void handleInitialization()
    {
      update();
    }

    public void updateUI()
    {
      update();
    }

    public void updateUIInitialize()
    {
      update();
    }

    public void Link()
    {
      onConsole?.Invoke($"{device.Name}:Link");

      update();
    }

    public virtual void Dispose() { }

    #endregion
  }
}
