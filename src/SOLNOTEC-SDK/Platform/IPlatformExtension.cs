using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
  /// <summary>
  /// A device paired to the host
  /// </summary>
  public interface IPlatformExtension : IDisposable
  {
    string ID { get; }

    string Name { get; }

    SOLNOTECBaseDevice Device { get; }

    DeviceUxCategory UxCategory { get; }

    CPLLCSDKSettings Settings { get; }

    /// <summary>The device's own configuration, applied by the host</summary>
    DataDrivenConfigurationController ConfigurationController { get; }

    IReadOnlyDictionary<string, string> Properties { get; }

    /// <summary>Action id and label</summary>
    IReadOnlyDictionary<string, string> Actions { get; }

    /// <summary>Event id and label</summary>
    IReadOnlyDictionary<string, string> Events { get; }

    /// <summary>Told when the state or definition changed</summary>
    Action<IPlatformExtension> onChanged { get; set; }

    /// <summary>Told the label of an event raised</summary>
    Action<IPlatformExtension, string> onEvent { get; set; }

    /// <summary>Run an action; false when there is no such action</summary>
    bool run(string action, params string[] args);

    void updateDevice(SOLNOTECBaseDevice device);

    void Link();

    void Update();

    void onInitialize();

    void onUpdate();

    void Trigger(string user);
  }
}
