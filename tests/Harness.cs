using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using GlobalCacheStandIn;
using SOLNOTEC.SDK.GlobalCache.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    ///  A stand-in unit on a free port and the Platform linked to it, as the example host joins them
    /// </summary>
    sealed class Harness : IDisposable
    {
        public readonly StandInUnit Unit;
        public readonly Platform Platform;
        /// <summary>
        /// Keyed by device ID, so a device that pairs again replaces its entry instead of adding
        /// one.
        /// </summary>
        public readonly Dictionary<string, IPlatformExtension> Paired = new Dictionary<string, IPlatformExtension>();
        public readonly List<string> Printed = new List<string>();
        public readonly List<string> Events = new List<string>();

        public Harness(string modules = StandInUnit.DefaultModules, string more = null)
        {
            Unit = new StandInUnit("127.0.0.1", 0, modules);
            // The print hook is set before Start so that no line is missed.
            Unit.onPrint = line => { lock (Printed) Printed.Add(line); };
            Unit.Start();
            Platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            // Hooked before the configuration below is applied, so devices paired as a result of
            // it are recorded.
            Platform.onPaired = device =>
            {
                lock (Paired) Paired[device.ID] = device;
                device.onEvent = (d, label) => { lock (Events) Events.Add(label); };
            };
            var values = Values("IPTBL", $"127.0.0.1:{Unit.Port}");
            // more is one key=value configuration item placed beside IPTBL, for example
            // asLights=True.
            if (more != null)
                values[more.Split('=')[0]] = new DriverEntityValue(more.Split('=')[1]);
            Platform.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Add, "Configuration", values);
        }

        public static Dictionary<string, DriverEntityValue?> Values(string key, string value)
        {
            return new Dictionary<string, DriverEntityValue?> { [key] = new DriverEntityValue(value) };
        }

        public static void Wait(Func<bool> done, int seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>The paired device whose ID ends so, once it is available</summary>
        public IPlatformExtension Device(string idEnd)
        {
            IPlatformExtension device = null;
            Wait(() =>
            {
                // Takes the first paired ID with that ending, and waits until its available
                // property is the string True.
                lock (Paired) device = Paired.Values.FirstOrDefault(d => d.ID.EndsWith(idEnd));
                return device != null && device.Properties.TryGetValue("available", out var on) && on == "True";
            });
            return device;
        }

        public void Configure(IPlatformExtension device, string key, string value)
        {
            // Apply returns null when the update is accepted; a refused item comes back in its
            // Errors instead.
            Assert.Null(device.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Update, "Configuration", Values(key, value)));
        }

        public bool WasPrinted(string text)
        {
            lock (Printed) return Printed.Any(line => line.Contains(text));
        }

        public void Dispose()
        {
            Platform.Dispose();
            Unit.Dispose();
        }
    }
}
