using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.SDK.EntityModel;
using GlobalCacheStandIn;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests
{
    public class DriverTests
    {
        [Fact]
        public void PlatformPairsOneDeviceOfEachKind()
        {
            using (var host = new Harness())
            {
                // Each ID ends in -KIND-module:port. The serial port 2:1 pairs twice: once as a
                // Remote for sending, and once, with an -RX suffix, as a Sensor for what it
                // receives.
                Assert.Equal(DeviceUxCategory.Remote, host.Device("-IR-1:3").UxCategory);
                Assert.Equal(DeviceUxCategory.Remote, host.Device("-SERIAL-2:1").UxCategory);
                Assert.Equal(DeviceUxCategory.Sensor, host.Device("-SERIAL-2:1-RX").UxCategory);
                Assert.Equal(DeviceUxCategory.Switch, host.Device("-RELAY-3:3").UxCategory);
                Assert.Equal(DeviceUxCategory.Sensor, host.Device("-SENSOR-4:3").UxCategory);
                Assert.Equal(11, host.Paired.Count);
            }
        }

        [Fact]
        public void LinkSkipsABadPortAndListsEachPortOnce()
        {
            using (var unit = new StandInUnit("127.0.0.1", 0))
            using (var list = new SOLNOTECGlobalCache { useDiscovery = false })
            {
                unit.Start();
                var errors = new List<string>();
                var added = new List<SOLNOTECBaseDevice>();
                list.onError = error => { lock (errors) errors.Add(error); };
                list.onAdd = device => { lock (added) added.Add(device); };
                // Port 99999 is above 65535, so that entry only reports an error, and Link still
                // returns true for the good entry.
                Assert.True(list.Link(new[] { "127.0.0.1:99999", $"127.0.0.1:{unit.Port}" }));
                lock (errors) Assert.Contains("127.0.0.1:99999 has an invalid port number.", errors);
                // Devices are added from background work, hence the lock and the poll: all 11
                // ports of the one unit must appear and be available.
                Harness.Wait(() => { lock (added) return added.Count == 11 && added.All(device => device.isAvailable); });
                Assert.Single(list.Units);

                // Offline: the ports go unavailable; back: they come back, none added twice
                unit.Stop();
                Harness.Wait(() => added.All(device => !device.isAvailable));
                unit.Start();
                // Reconnection gets 15 seconds instead of the default 10. The count check after it
                // shows that the same devices came back and none were added a second time.
                Harness.Wait(() => added.All(device => device.isAvailable), 15);
                Assert.Equal(11, added.Count);
            }
        }

        [Fact]
        public void BeaconDiscoversAndLinksUnit()
        {
            // This unit listens on the fixed command port and has one relay module, so finding it
            // by beacon pairs exactly one device.
            using (var unit = new StandInUnit("127.0.0.1", SOLNOTECGlobalCache.commandPort, "3:RELAY:1"))
            using (var list = new SOLNOTECGlobalCache())
            {
                unit.Start();
                var added = new List<SOLNOTECBaseDevice>();
                list.onAdd = added.Add;
                Assert.True(list.Link());
                Harness.Wait(() =>
                {
                    // The beacon is resent on every poll until the device appears, so the test
                    // does not depend on when the listener starts.
                    unit.sendBeacon("127.0.0.1", SOLNOTECGlobalCache.beaconPort, "00:0C:1E:AB:CD:EF", "iTach IP2CC", "710-1001-05");
                    return added.Count == 1;
                });
                var found = list.Units.Single();
                Assert.Equal(("00:0C:1E:AB:CD:EF", "iTach IP2CC", GlobalCacheFamily.iTach, "710-1001-05", "127.0.0.1"),
                    (found.MAC, found.Model, found.Family, found.FirmwareVersion, found.Address));
                // The device ID joins the beacon's MAC, the module kind and the module:port.
                Assert.Equal("ID=00:0C:1E:AB:CD:EF-RELAY-3:1", added[0].ID);
            }
        }

        [Fact]
        public void RelayOnAndOffRoundTrip()
        {
            using (var host = new Harness())
            {
                var relay = host.Device("-RELAY-3:2");
                Assert.True(relay.run("on"));
                Harness.Wait(() => host.Unit.get(3, 2) == 1 && relay.Properties["on"] == "True");
                Assert.True(relay.run("off"));
                Harness.Wait(() => host.Unit.get(3, 2) == 0 && relay.Properties["state"] == "Open");
            }
        }

        [Fact]
        public void RelayPairsAsLightWhenAsked()
        {
            // Only relay 3:1 exists here, and the extra item asLights=True makes it pair as a
            // Light.
            using (var host = new Harness("3:RELAY:1", "asLights=True"))
            {
                var light = host.Device("-RELAY-3:1");
                Assert.Equal(DeviceUxCategory.Light, light.UxCategory);
                // A partial level such as 40 still closes the relay, and level 0 opens it.
                light.run("level", "40");
                Harness.Wait(() => host.Unit.get(3, 1) == 1 && light.Properties["on"] == "True");
                light.run("level", "0");
                Harness.Wait(() => host.Unit.get(3, 1) == 0);
            }
        }

        [Fact]
        public void PushedSensorChangeReachesHost()
        {
            using (var host = new Harness())
            {
                var sensor = host.Device("-SENSOR-4:2");
                Assert.Empty(sensor.Actions);
                host.Unit.set(4, 2, 1);
                Harness.Wait(() => sensor.Properties["state"] == "Closed");
                host.Unit.set(4, 2, 0);
                Harness.Wait(() => sensor.Properties["state"] == "Open");
            }
        }

        [Fact]
        public void IrPressSendsNormalizedCodeAndBadCodeNothing()
        {
            using (var host = new Harness())
            {
                var remote = host.Device("-IR-1:2");
                host.Configure(remote, "1.data", "0000 006D 0002 0000 0155 00AA 0015 0040");
                host.Configure(remote, "2.data", "bad");
                // Slot 2 holds an unusable code and is pressed first. Only slot 1's press may
                // reach the unit, so exactly one sendir line is expected.
                remote.run("press", "2");
                remote.run("press", "1");
                Harness.Wait(() => host.WasPrinted("sendir 1:2,"));
                lock (host.Printed) Assert.Single(host.Printed, line => line.Contains("sendir"));
                // The Pronto code in slot 1 goes out in the comma-separated capture form that
                // GlobalCacheCode.normalize produces.
                Assert.True(host.WasPrinted(",9999,38029,1,1,341,170,21,64"));
                ((GlobalCacheIR)remote.Device).Stop();
                Harness.Wait(() => host.WasPrinted("STOPIR,1:2"));
            }
        }

        [Fact]
        public void SerialPressReachesPortAndEchoRaisesMatchingEvent()
        {
            using (var host = new Harness())
            {
                var controller = host.Device("-SERIAL-2:1");
                var events = host.Device("-SERIAL-2:1-RX");
                host.Configure(controller, "1.data", @"PWR ON\x0D");
                host.Configure(events, "1.name", "Power");
                host.Configure(events, "1.data", "PWR");
                host.Configure(events, "2.data", "MUTE");
                controller.run("press", "1");
                // The RX device raises the name of the entry whose data matches what came back,
                // Power, and nothing for the MUTE entry.
                Harness.Wait(() => host.WasPrinted(@"PWR ON\r") && host.Events.Count > 0);
                lock (host.Events) Assert.Equal(new[] { "Power" }, host.Events);
                var serial = (GlobalCacheSerial)controller.Device;
                serial.configure(9600, "FLOW_NONE", "PARITY_NO");
                Harness.Wait(() => serial.Settings == "9600,FLOW_NONE,PARITY_NO");
            }
        }
    }
}
