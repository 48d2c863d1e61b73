// Stand-in for the Crestron Home device driver SDK (the host's side), which no registry serves:
// only the types the driver calls, plus Apply, the one call by which the host applies configuration values.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
  /// <summary>What the host hands a driver it creates.</summary>
  public class DriverControllerCreationArgs { }

  /// <summary>The host's resources for a driver.</summary>
  public class DriverImplementationResources { }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
  /// <summary>A value the host passes to a driver.</summary>
  public struct DriverEntityValue
  {
    public DriverEntityValue(object value) { Value = value; }

    public object Value { get; }

    public override string ToString() => Value?.ToString() ?? string.Empty;
  }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
  public enum DeviceUxCategory { Sensor, Switch, Light, Remote }

  /// <summary>One configuration item the host shows.</summary>
  public class ConfigurationItem
  {
    public string Id;
    public string Label;
    public string Hint;
    public string Step;
    public string[] Choices;
    public string Default;
    public string Value;
    public bool Required;
    public bool ReadOnly;
  }

  public class ConfigurationDefinition
  {
    public List<string> Steps { get; } = new List<string>();
    public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
  }

  public class DataDrivenConfigurationControllerArgs
  {
    public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
  }

  /// <summary>Items the driver refused, by item id.</summary>
  public class ConfigurationItemErrors
  {
    public ConfigurationItemErrors(IDictionary<string, string> errors) { Errors = errors; }

    public IDictionary<string, string> Errors { get; }
  }

  public abstract class DataDrivenConfigurationController
  {
    public enum ApplyConfigurationAction { Add, Update }

    protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args) { Args = args; }

    public DataDrivenConfigurationControllerArgs Args { get; }

    /// <summary>The host applies the values of a configuration step.</summary>
    public abstract ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
  }

  public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
  {
    private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;

    public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
      Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply) : base(args)
    {
      this.apply = apply;
    }

    public override ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      return apply(action, stepId, values);
    }
  }
}
