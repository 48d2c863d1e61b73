using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.GlobalCache.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        const string pronto = "0000 006D 0002 0000 0155 00AA 0015 0040";

        [Theory]
        [InlineData("38000,1,1,96,24", "38000,1,1,96,24")]
        [InlineData(" 0000,1,2, 38000,1,1,96,24\r\n", "38000,1,1,96,24")]
        [InlineData(pronto, "38029,1,1,341,170,21,64")]
        [InlineData("0000 006D 0001 0001 0155 00AA 0015 0040", "38029,1,3,341,170,21,64")]
        public void NormalizeGivesCaptureForm(string code, string expected)
        {
            Assert.Equal(expected, GlobalCacheCode.normalize(code));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("  ")]
        [InlineData("38000,,1,96,24")]
        [InlineData("0000,1,2")]
        [InlineData("38000,1,1,96")]
        [InlineData("38000,0,1,96,24")]
        [InlineData("0001 006D 0002 0000 0155 00AA 0015 0040")]
        [InlineData("0000 006D 0002 0000 015G 00AA 0015 0040")]
        [InlineData("0000 0000 0002 0000 0155 00AA 0015 0040")]
        [InlineData("0000 006D 0004 0000 0155 00AA 0015 0040")]
        public void NormalizeRejectsBadCodes(string code)
        {
            Assert.Null(GlobalCacheCode.normalize(code));
        }

        [Fact]
        public void BeaconParseReadsTagsAndFamily()
        {
            var from = new IPEndPoint(IPAddress.Loopback, 9131);
            // The lower-case MAC comes back upper-cased, the family is read from the iTach model,
            // and the address comes from the Config-URL text without its trailing period.
            var beacon = GlobalCacheBeacon.Parse("AMXB DEVICEDISCOVERY<-UUID>00:0c:1e:12:34:56<-SDKClass>Utility<-Make>GlobalCache<-Model>iTach IP2IR<-Revision>710-1005-05<-Config-URL>PCB address is 127.0.0.1.", null);
            Assert.Equal(("00:0C:1E:12:34:56", "iTach IP2IR", GlobalCacheFamily.iTach, "710-1005-05", "127.0.0.1"),
                (beacon.MAC, beacon.Model, beacon.Family, beacon.Revision, beacon.Address));
            Assert.Equal(GlobalCacheFamily.gc100, GlobalCacheBeacon.Parse("AMXB DEVICEDISCOVERY<-Model>GC-100-12", from).Family);
            Assert.Equal(GlobalCacheFamily.flex, GlobalCacheBeacon.Parse("AMXB DEVICEDISCOVERY<-SDKClass>Flex<-Make>GC", from).Family);
            Assert.Equal(GlobalCacheFamily.globalConnect, GlobalCacheBeacon.Parse("AMXB DEVICEDISCOVERY<-Make>Global Connect", from).Family);
            // Without a Config-URL, the sender's endpoint supplies the address. With no sender
            // either, or for text that is not an AMXB discovery message, Parse returns null.
            Assert.Equal("127.0.0.1", GlobalCacheBeacon.Parse("AMXB DEVICEDISCOVERY<-Make>x", from).Address);
            Assert.Null(GlobalCacheBeacon.Parse("AMXB DEVICEDISCOVERY<-Make>x", null));
            Assert.Null(GlobalCacheBeacon.Parse("NOTIFY * HTTP/1.1", from));
        }

        [Fact]
        public void PlatformRefusesUnknownItem()
        {
            using (var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources()))
            {
                var errors = platform.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Update, "Configuration", Harness.Values("bogus", "1"));
                Assert.Equal(new[] { "bogus" }, errors.Errors.Keys);
            }
        }

        [Fact]
        public void DebugSwitchFollowsFlagFilesAndPlatformTracingFollowsIt()
        {
            // CRESTRON_USER_FOLDER points the switch at a fresh temp folder, where the flag files
            // below are created and deleted.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var output = new StringWriter();
            var console = Console.Out;
            Environment.SetEnvironmentVariable("CRESTRON_USER_FOLDER", folder);
            // Output is captured through a synchronized writer because logging happens away from
            // the test thread while the test reads it.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                Assert.True(new SOLNOTECDebugSwitch(typeof(RuleTests).Assembly, "test", true).isOn);
                var changes = new List<bool>();
                using (var debug = new SOLNOTECDebugSwitch(typeof(RuleTests).Assembly, "test", false) { onChanged = changes.Add })
                using (var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources()))
                {
                    // Built with false, the switch stays off until a flag file appears. Each time
                    // a file appears or is removed, one entry is added to changes.
                    debug.Start();
                    Assert.False(debug.isOn);
                    File.WriteAllText(Path.Combine(folder, "progdebug"), string.Empty);
                    // The Platform follows the switch. It logs its handleDebug line with True when
                    // progdebug appears, and an off line when the file is deleted.
                    Harness.Wait(() => changes.Count == 1 && output.ToString().Contains("GlobalCache=PLATFORM.handleDebug : True"));
                    debug.Log("logged");
                    Assert.Contains("logged", output.ToString());
                    File.Delete(Path.Combine(folder, "progdebug"));
                    Harness.Wait(() => changes.Count == 2 && output.ToString().Contains("GlobalCache=PLATFORM 1.0.0 app progdebug off"));
                    File.WriteAllText(Path.Combine(folder, "Tests"), string.Empty);
                    Harness.Wait(() => changes.Count == 3);
                    File.Delete(Path.Combine(folder, "Tests"));
                    Harness.Wait(() => changes.Count == 4);
                    Assert.Equal(new[] { true, false, true, false }, changes);
                }
            }
            finally
            {
                // The console and the environment variable are restored even if the test fails.
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("CRESTRON_USER_FOLDER", null);
            }
        }

        [Fact]
        public void HomeVersionFromProcessor()
        {
            Assert.Equal("1.0.0.0", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(0, 9));
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0));
            Assert.False(SOLNOTECHomeVersion.atLeast(1, 1));
        }

        static CPLLCSDKPlatform owner()
        {
            return new CPLLCSDKPlatform(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice(), "test", string.Empty);
        }

        static void add(CPLLCSDKPlatformExtension device)
        {
            // Links the wrapper and then applies an empty Add configuration, which is what these
            // tests need before using it.
            device.Link();
            device.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Add, "Configuration", new Dictionary<string, DriverEntityValue?>());
        }

        [Fact]
        public void InterlockMakesOneItemCurrent()
        {
            var extension = new CPLLCSDKPlatformExtension(owner(), "modes");
            extension.Settings.coverType = "Mode";
            // The list holds 3 items. Setting one makes it Current, and a name past that count,
            // Mode 9, leaves Current empty.
            var list = new CPLLCSDKDeviceListInterlock(extension, new SOLNOTECListButtonsDevice { Name = "modes" }, "Mode", 3);
            list.setMode("Mode 2");
            Assert.Equal("Mode 2", list.Current);
            list.setMode("Mode 3");
            Assert.Equal("Mode 3", list.Current);
            list.setMode("Mode 9");
            Assert.Equal(string.Empty, list.Current);
        }

        class Washer : SOLNOTECApplianceDevice
        {
            public readonly List<string> ran = new List<string>();
            public override void setActivity(string activity) { ran.Add(activity); }
        }

        [Fact]
        public void ButtonTriggerRaisesEventAndApplianceActivitiesAreActions()
        {
            var events = new List<string>();
            var button = new CPLLCSDKPairedButton(owner(), new SOLNOTECButtonDevice { ID = "b", Name = "Doorbell" }) { onEvent = (d, label) => events.Add(label) };
            add(button);
            button.Trigger("user");
            Assert.Equal(new[] { "Doorbell" }, events);

            // Of the activities off, ECO and spin, only off and ECO map to actions, powerOff and
            // ecoMode. alert answers true only for an alert in the list.
            var washer = new Washer { ID = "w", Name = "Washer", activities = { "off", "ECO", "spin" }, alerts = { "filter" } };
            var appliance = new CPLLCSDKPairedAppliance(owner(), washer);
            add(appliance);
            Assert.Equal(new[] { "powerOff", "ecoMode" }, appliance.Actions.Keys);
            Assert.True(appliance.run("ecoMode"));
            Assert.Equal(new[] { "ECO" }, washer.ran);
            Assert.True(appliance.alert("filter"));
            Assert.False(appliance.alert("door"));
        }

        class Contact : SOLNOTECRelayDevice
        {
            public override void setClose() { isOn = true; }
            public override void setOpen() { isOn = false; }
        }

        [Fact]
        public void DeviceModels()
        {
            // TT is TTunitMs times TTdevice: 10 times 5 is 50. Setting TT to 57 stores 57 / 10 =
            // 5, dropping the remainder. With a unit of 0, TT is TTdevice itself, 7.
            var dimmer = new SOLNOTECSwitchDevice { TTunitMs = 10, TTdevice = 5 };
            Assert.Equal(50, dimmer.TT);
            dimmer.TT = 57;
            Assert.Equal(5, dimmer.TTdevice);
            dimmer.TTunitMs = 0;
            dimmer.TTdevice = 7;
            Assert.Equal(7, dimmer.TT);

            var relay = new Contact();
            var light = new SOLNOTECRelayAsLight(relay);
            // The relay is only on or off, so any level above 0, here 0.3, closes it, and after
            // sync the light reports the full level 1.0.
            light.setI(0.3, 0);
            Assert.True(relay.isOn);
            light.sync();
            Assert.Equal((true, 1.0), (light.isOn, light.I));
            light.setI(0, 0);
            Assert.False(relay.isOn);

            var weather = new SOLNOTECWeatherDevice { ID = "w", Name = "Roof", hasTemperature = true, temperature = 21, hasWind = true, windSpeed = 3, windGust = 7, windDirection = 90 };
            // Unset fields print blank, as for Humidity and Rain, wind prints as
            // speed/gust@direction, and Forecast prints as 0.
            Assert.Equal("ID: w Name: Roof Temperature: 21 Humidity  Wind: 3/7@90 Rain:   Forecast: 0", weather.ToString());
        }
    }
}
