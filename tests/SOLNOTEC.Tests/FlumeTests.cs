/*
 * Integration tests of SOLNOTECFlume against FlumeCloud, run in the same process on a free
 * loopback port. xUnit makes a new instance for each test, so each test gets its own data file,
 * server and client. FlumeCloud reads the file again on every request, so a test changes the data,
 * calls Save and then Sync, and sees the client's reaction through callbacks that all land in one
 * event list. Dispose stops the client before the server and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FlumeServer;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>SOLNOTECFlume against the stand-in Flume cloud on a free loopback port.</summary>
    public sealed class FlumeTests : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        readonly string dataFile;
        readonly string address;
        readonly FlumeServerData data;
        FlumeCloud cloud;
        /// <summary>
        /// With pollingSeconds 0 the tests drive each round with Sync; PollingRunsUntilDispose sets
        /// 1 to test the client's own timer.
        /// </summary>
        readonly SOLNOTECFlume flume = new SOLNOTECFlume() { pollingSeconds = 0 };
        /// <summary>
        /// Callbacks may run on the client's polling thread, so every access takes the lock.
        /// </summary>
        readonly List<string> events = new List<string>();

        public FlumeTests()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once so
            // FlumeCloud can bind that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            // The stand-in reads the hidden since text as this machine's midnight; readings in a
            // zone at UTC+14 always lie hours after it, so every query takes in all of them.
            string zone = "Pacific/Kiritimati";
            // B1 has a different type from the sensors and should not become a device. Each
            // readings list ends at the current minute: S1's 0, 0, 1.5 give 1.5 for flow and
            // month, and S2's 0, 0.5 give 0.5 for today. Only S2's leak notification is unread, so
            // only S2 starts out leaking.
            data = new FlumeServerData()
            {
                client_id = "client", client_secret = "secret", username = "user", password = "pass", user_id = 42, expires_in = 7 * 24 * 3600,
                devices = new List<FlumeJSONDevice>()
                {
                    new FlumeJSONDevice() { id = "B1", type = 1, location = new FlumeJSONLocation() { name = "Home", tz = zone } },
                    new FlumeJSONDevice() { id = "S1", type = 2, battery_level = "full", location = new FlumeJSONLocation() { name = "Home", tz = zone } },
                    new FlumeJSONDevice() { id = "S2", type = 2, battery_level = "low", location = new FlumeJSONLocation() { name = "Cabin", tz = zone } },
                },
                notifications = new List<FlumeJSONNotification>()
                {
                    new FlumeJSONNotification() { device_id = "S2", extra = new FlumeJSONNotificationExtra() { event_rule_name = SOLNOTECFlume.cLeakRule } },
                    new FlumeJSONNotification() { device_id = "S1", read = true, extra = new FlumeJSONNotificationExtra() { event_rule_name = SOLNOTECFlume.cLeakRule } },
                },
                readings = new Dictionary<string, List<double>>() { { "S1", new List<double>() { 0, 0, 1.5 } }, { "S2", new List<double>() { 0, 0.5 } } },
            };
            dataFile = Path.Combine(folder, "data.json");
            Save();
            StartCloud();
            flume.baseUrl = address;
            // Update events hold the sensor's whole summary, which the sync tests compare as text.
            flume.onAdd = sensor => Record("add " + sensor.ID);
            flume.onUpdate = sensor => Record("update " + sensor);
            flume.onError = message => Record("error");
            flume.onInvalidLogin = () => Record("invalid login");
        }

        public void Dispose()
        {
            flume.Dispose();
            cloud?.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Takes effect at the next request, since FlumeCloud reads the file each time.
        /// </summary>
        void Save() { File.WriteAllText(dataFile, JsonConvert.SerializeObject(data)); }
        void StartCloud() { cloud = new FlumeCloud(address, dataFile); cloud.Start(); }
        void Record(string line) { lock (events) events.Add(line); }
        /// <summary>
        /// Takes and clears the events, so each call returns only those recorded since the previous
        /// call.
        /// </summary>
        List<string> Events() { lock (events) { var copy = events.ToList(); events.Clear(); return copy; } }
        FlumeSensor Sensor(string id) => flume.Devices[id];
        bool Link() => flume.Link("client", "secret", "user", "pass");

        [Fact]
        public void LinkFindsTheSensorsWithTheirState()
        {
            Assert.True(Link());
            Assert.Equal(new[] { "S1", "S2" }, flume.Devices.Keys.OrderBy(id => id));
            Assert.Equal(new[] { "add S1", "add S2" }, Events().Where(line => line.StartsWith("add")).OrderBy(line => line));
            Assert.Equal(("Home", 100L, true, 1.5, 1.5, false), (Sensor("S1").Name, Sensor("S1").batteryLevel, Sensor("S1").isAvailable, Sensor("S1").waterMeter.flowRate, Sensor("S1").waterMeter.usageMonth, Sensor("S1").isOn));
            // "low" gives a battery level of 10, and the unread leak notification turns isOn true.
            Assert.Equal(("Cabin", 10L, 0.5, true), (Sensor("S2").Name, Sensor("S2").batteryLevel, Sensor("S2").waterMeter.usageToday, Sensor("S2").isOn));
            Assert.True(flume.isOnline);
        }

        [Fact]
        public void LinkWithAnEmptyFieldOrAWrongPasswordIsAnInvalidLogin()
        {
            // A blank username counts as an invalid login, just like a wrong password, and neither
            // adds a device.
            Assert.False(flume.Link("client", "secret", "   ", "pass"));
            Assert.False(flume.Link("client", "secret", "user", "wrong"));
            Assert.Equal(new[] { "invalid login", "invalid login" }, Events());
            Assert.Empty(flume.Devices);
        }

        [Fact]
        public void SyncPicksUpReadingsEveryRoundAndLeaksAndDevicesOnTheirRounds()
        {
            // Readings come every round, notifications every second round and devices every third,
            // so each change below shows on a different Sync.
            flume.notifyEvery = 2;
            flume.devicesEvery = 3;
            Assert.True(Link());
            Events();
            // S1's readings become 0, 0, 1.5, 3, and flow, today and month all show 1.5 + 3 = 4.5.
            data.readings["S1"].Add(3);
            data.notifications[1].read = false;
            data.devices[1].battery_level = "low";
            Save();
            flume.Sync();
            Assert.Equal(new[] { "update Home (S1) | Avail: Yes | Leak: No | Flow: 4.5 GPM | Today: 4.5 | Month: 4.5 | Battery: full" }, Events());
            flume.Sync();
            Assert.Equal(new[] { "update Home (S1) | Avail: Yes | Leak: Yes | Flow: 4.5 GPM | Today: 4.5 | Month: 4.5 | Battery: full" }, Events());
            flume.Sync();
            Assert.Equal(new[] { "update Home (S1) | Avail: Yes | Leak: Yes | Flow: 4.5 GPM | Today: 4.5 | Month: 4.5 | Battery: low" }, Events());
        }

        [Fact]
        public void TokenDueForRenewalIsRenewedWithTheRefreshToken()
        {
            // An hour-long token is due for renewal at the next Sync.
            data.expires_in = 3600;
            Save();
            Assert.True(Link());
            Events();
            // A fresh login would now fail, so only the refresh grant can renew.
            data.password = "changed";
            data.readings["S2"].Add(2);
            Save();
            flume.Sync();
            // S2 shows 0.5 + 2 = 2.5, so the query went through even though a fresh login would
            // fail.
            Assert.Equal(new[] { "update Cabin (S2) | Avail: Yes | Leak: Yes | Flow: 2.5 GPM | Today: 2.5 | Month: 2.5 | Battery: low" }, Events());
        }

        [Fact]
        public void RestartedServerLeadsThroughA401ToAFreshLogin()
        {
            Assert.True(Link());
            Events();
            // The new server knows none of the old tokens, so the client's token meets a 401 and
            // the client logs in afresh.
            cloud.Dispose();
            data.readings["S2"].Add(2);
            Save();
            StartCloud();
            flume.Sync();
            Assert.Equal(new[] { "update Cabin (S2) | Avail: Yes | Leak: Yes | Flow: 2.5 GPM | Today: 2.5 | Month: 2.5 | Battery: low" }, Events());
        }

        [Fact]
        public void RateLimitLeavesTheSensorsAvailable()
        {
            // Link makes five requests: the token, devices, notifications and two queries.
            data.requests_per_minute = 5;
            // Link uses all five requests allowed in the minute, so this Sync meets only 429
            // replies: no events, and the sensors stay available.
            Save();
            Assert.True(Link());
            Events();
            flume.Sync();
            Assert.Empty(Events());
            Assert.True(Sensor("S1").isAvailable && Sensor("S2").isAvailable);
        }

        [Fact]
        public void SilentServerMakesTheSensorsUnavailable()
        {
            Assert.True(Link());
            Events();
            cloud.Dispose();
            cloud = null;
            flume.Sync();
            List<string> seen = Events();
            Assert.Contains("error", seen);
            // Both sensors become unavailable, with one update each, alongside the error.
            Assert.Equal(2, seen.Count(line => line.StartsWith("update") && line.Contains("Avail: No")));
            Assert.False(flume.isOnline);
        }

        [Fact]
        public void PollingRunsUntilDispose()
        {
            flume.pollingSeconds = 1;
            Assert.True(Link());
            Events();
            data.readings["S1"].Add(3);
            Save();
            // Waits up to six seconds, 60 times 100 ms, for the timer's first update.
            for (int i = 0; i < 60 && !Events().Any(); i++) Thread.Sleep(100);
            flume.Dispose();
            data.readings["S1"].Add(5);
            Save();
            // After Dispose, 2.5 seconds, more than two periods, bring no event, and flow keeps
            // the 4.5 it had before.
            Thread.Sleep(2500);
            Assert.Empty(Events());
            Assert.Equal(4.5, Sensor("S1").waterMeter.flowRate);
        }
    }
}
