/*
 * Unit tests of three device classes, each built directly with no controller or server: weather
 * summaries, a mode interlock that reports changes to its owner's UI, and FlumeSensor, whose apply
 * methods are expected to return true only for a visible change. Each test is a short sequence of
 * calls whose order matters.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class WeatherSummaryTests
    {
        // The stand-in accessor gives each hidden text as its number, so a summary shows which
        // texts were chosen and where the values stand.
        [Fact]
        public void SummariesShowEachGroupOrItsFallback()
        {
            // Apart from "st1" and "Roof", the expected text is accessor ids, which show the texts
            // the summary chose for these two flags.
            var observation = new SOLNOTECWeatherDevice() { ID = "st1", Name = "Roof", hasTemperature = true, hasLightning = true };
            observation.forecast.Add(new SOLNOTECWeatherForecast());
            Assert.Equal("556884887st1556884893Roof556884833556885150556884853556885180556884857556885180556885130556885180556885096556884781", observation.ToString());
            Assert.Equal("556884745", observation.forecast[0].ToString());
            Assert.Equal("556884733", new SOLNOTECWeatherSensor().ToString());
        }
    }

    public class InterlockTests
    {
        class Owner : ICPLLCOwner
        {
            public readonly List<(string, string)> shown = new List<(string, string)>();
            public void setUIValue(string item, string value) { shown.Add((item, value)); }
        }

        [Fact]
        public void SetModeMakesItCurrentAndShowsItOnTheOwnersUI()
        {
            var owner = new Owner();
            var list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice() { coverType = 2 }, "mode", 3);
            Assert.Equal("", list.Current);
            list.setMode("cool");
            // The repeated "cool" is recorded only once below, so only a real change reaches the
            // UI.
            list.setMode("cool");
            list.setMode("heat");
            Assert.Equal("heat", list.Current);
            Assert.Equal(new[] { ("mode", "cool"), ("mode", "heat") }, owner.shown);
        }
    }

    public class FlumeSensorTests
    {
        static FlumeJSONDevice Record(string battery = "medium", bool? connected = true, string tz = "Asia/Tokyo", string location = "Kitchen") =>
            new FlumeJSONDevice() { id = "s1", type = 2, connected = connected, battery_level = battery, last_seen = "2026-12-01T10:00:00Z", location = new FlumeJSONLocation() { name = location, tz = tz } };

        [Fact]
        public void ApplyReportsOnlyVisibleChanges()
        {
            // The constructor alone leaves the unknown-status name; the location name arrives with
            // apply.
            var sensor = new FlumeSensor(Record());
            Assert.Equal(FlumeJSONStrings.unknownStatus, sensor.Name);
            Assert.True(sensor.apply(Record()));
            Assert.Equal(("Kitchen", true, 50L, "medium"), (sensor.Name, sensor.isAvailable, sensor.batteryLevel, sensor.Battery));
            // A blank location keeps the old name, and with nothing else changed apply returns
            // false.
            Assert.False(sensor.apply(Record(location: " ")));
            Assert.Equal("Kitchen", sensor.Name);
            // "Low " still gives 10, so the text is trimmed and compared without regard to case.
            Assert.True(sensor.apply(Record(battery: "Low ")));
            Assert.Equal(10L, sensor.batteryLevel);
            // An unknown word changes the battery text, hence true, but the level stays at its
            // last value.
            Assert.True(sensor.apply(Record(battery: "odd")));
            Assert.Equal(10L, sensor.batteryLevel);
            Assert.True(sensor.apply(Record(connected: false)));
            Assert.False(sensor.isAvailable);
        }

        [Fact]
        public void UsageAndLeakReportOnlyVisibleChanges()
        {
            var sensor = new FlumeSensor(Record());
            sensor.apply(Record(connected: false));
            // Flow rounds to two decimals (1.234 to 1.23) and today's usage to one (10.04 to
            // 10.0).
            Assert.True(sensor.applyUsage(1.234, 10.04, 100));
            Assert.Equal((1.23, 10.0, 100.0), (sensor.waterMeter.flowRate, sensor.waterMeter.usageToday, sensor.waterMeter.usageMonth));
            // 1.2349 also rounds to 1.23 and both totals are null, so nothing visible changes, and
            // usage does not make the sensor available again.
            Assert.False(sensor.applyUsage(1.2349, null, null));
            Assert.False(sensor.isAvailable);
            // Only the switch to leaking reports true; repeating it reports false.
            Assert.True(sensor.applyLeak(true));
            Assert.False(sensor.applyLeak(true));
            Assert.True(sensor.isOn);
        }

        [Fact]
        public void LocalNowIsInTheSensorsTimezone()
        {
            // Though the record names Tokyo, the constructor is expected to use local time; only
            // apply takes the zone.
            var sensor = new FlumeSensor(Record());
            Assert.True((DateTime.Now - sensor.localNow()).Duration() < TimeSpan.FromMinutes(1));
            sensor.apply(Record(tz: "Asia/Tokyo"));
            // Tokyo is UTC+9 with no daylight saving, so the check is against UTC plus nine hours.
            Assert.True((DateTime.UtcNow.AddHours(9) - sensor.localNow()).Duration() < TimeSpan.FromMinutes(1));
            // An unknown zone id falls back to local time rather than throwing.
            sensor.apply(Record(tz: "Nowhere/Unknown"));
            Assert.True((DateTime.Now - sensor.localNow()).Duration() < TimeSpan.FromMinutes(1));
        }
    }
}
