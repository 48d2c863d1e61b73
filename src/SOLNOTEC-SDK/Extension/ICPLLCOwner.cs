using System;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Extension
{
  /// <summary>
  /// What a device entity reaches of the paired device that owns it
  /// </summary>
  public interface ICPLLCOwner
  {
    CPLLCSDKSettings Settings { get; }

    DataDrivenConfigurationController ConfigurationController { get; set; }

    /// <summary>Configured value of an item, or its default</summary>
    string getValue(string key);

    void addAction(string id, string label, Action<string[]> run);

    void addEvent(string id, string label);

    /// <summary>Tell the host of an established event; false when it is not established</summary>
    bool raiseEvent(string id);

    /// <summary>State shown to the host; the host is told of a change</summary>
    void setProperty(string id, string value);
  }
}
