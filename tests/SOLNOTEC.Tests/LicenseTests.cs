/*
 * Tests of the license support code: entry names and their parsing, flag files in the controller
 * folders, the library's version and license-required values, the hardware key, the controller
 * version read through the console, and the debug switch that follows flag files. Classes that
 * touch the fixed folders join the "controller folders" collection, so xUnit runs them one at a
 * time and ControllerFolders restores the folders afterwards. The console answers the version
 * command from CrestronConsole.replies, which a test fills first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LicenseNameTests
    {
        [Fact]
        public void EntryNamesParseBackIntoTheirParts()
        {
            // The key is trimmed and upper-cased, the "#" is dropped from the id and the "v" from
            // the version; parse returns the parts with an empty bundle.
            SkuKey entry = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("SKU.X", " ab-12 ", "id#7", "v1.2.3"));
            Assert.Equal(("AB-12", "SKU.X", "id7", "1.2.3", "", true), (entry.key, entry.sku, entry.id, entry.version, entry.bundle, entry.isEntry));
            // A free name starts with FREE and keeps an empty id slot between the sku and the
            // version.
            Assert.Equal("FREE~SKU.X~~2.0", SOLNOTECLicenseFiles.freeName("SKU.X", "", "2.0"));
            Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("SKU.X"))));
            Assert.Equal("AB12~SOLNOTEC.SOLNOTEC.Site", SOLNOTECLicenseFiles.siteName("ab12"));
            Assert.Equal("AB12~SOLNOTEC.SOLNOTEC.Toolkit", SOLNOTECLicenseFiles.bundleName(SOLNOTECLicensePaths.cToolkit, "ab12"));
        }

        [Fact]
        public void KnownBundleFillsAllFiveSlotsAndMapsToItsSku()
        {
            // A known bundle goes in the fifth slot, leaving the id and version empty; an unknown
            // bundle is left out, leaving only key and sku.
            Assert.Equal("AB~SKU~~~Toolkit", SOLNOTECLicenseFiles.entryName("SKU", "ab", bundle: "Toolkit"));
            Assert.Equal("AB~SKU", SOLNOTECLicenseFiles.entryName("SKU", "ab", bundle: "Other"));
            Assert.Equal("Toolkit", SOLNOTECLicenseFiles.parse("AB~SKU~~~Toolkit").bundle);
            Assert.Equal("SOLNOTEC.SOLNOTEC.Toolkit", SOLNOTECLicenseFiles.bundleSku("Toolkit"));
            Assert.Equal("Toolkit", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.SOLNOTEC.Toolkit"));
            // Lookups are case-sensitive: "toolkit" gives an empty string, as does a sku that is
            // not a bundle.
            Assert.Equal("", SOLNOTECLicenseFiles.bundleSku("toolkit"));
            Assert.Equal("", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.SOLNOTEC.Site"));
            Assert.False(SOLNOTECLicenseFiles.isBundle(""));
        }

        [Fact]
        public void KeyIdAndVersionAreCleaned()
        {
            // A blank key gives cBadKey; a key that is not valid, such as "XYZ" or 65 letters,
            // gives cNoKey.
            Assert.Equal(SOLNOTECLicensePaths.cBadKey, SOLNOTECLicenseFiles.fileKey("  "));
            Assert.Equal(SOLNOTECLicensePaths.cNoKey, SOLNOTECLicenseFiles.fileKey("XYZ"));
            Assert.Equal(SOLNOTECLicensePaths.cNoKey, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
            // Ids are cut to 32 characters and versions to 16, and "v1.2.3-beta" loses its "v" and
            // its "-beta".
            Assert.Equal(new string('A', 32), SOLNOTECLicenseFiles.fileId(new string('A', 40)));
            Assert.Equal("1.2.3", SOLNOTECLicenseFiles.fileVersion("v1.2.3-beta"));
            Assert.Equal(16, SOLNOTECLicenseFiles.fileVersion(new string('1', 20)).Length);
        }

        [Fact]
        public void NamesOutsideTwoToFiveSegmentsAreNoEntries()
        {
            // A single segment is kept whole as the sku with no key and is not an entry; six
            // segments are not an entry either.
            SkuKey single = SOLNOTECLicenseFiles.parse("ALL");
            Assert.Equal(("ALL", "", false), (single.sku, single.key, single.isEntry));
            Assert.False(SOLNOTECLicenseFiles.parse("A~B~C~D~E~F").isEntry);
            Assert.Equal("", SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("SKU", "")).key);
            Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("FREE")));
        }
    }

    [Collection("controller folders")]
    public class LicenseVaultTests
    {
        [Fact]
        public void FlagsAreWrittenListedFoundAndDeleted()
        {
            string folder = SOLNOTECLicensePaths.cExtensions;
            SOLNOTECLicenseFiles.ensureDirs();
            Assert.True(Directory.Exists(SOLNOTECLicensePaths.cDebug));
            string name = SOLNOTECLicenseFiles.entryName("SKU.A", "ab12", "7");
            SOLNOTECLicenseFiles.writeFlag(folder, name);
            // A second write of the same name leaves one entry, as the single sku listed shows.
            SOLNOTECLicenseFiles.writeFlag(folder, name);
            Assert.Equal(new[] { "SKU.A" }, SOLNOTECLicenseFiles.list(folder).Select(entry => entry.sku));
            Assert.True(SOLNOTECLicenseFiles.flagExists(folder, name));
            Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "SKU.B"));
            // The cAll flag makes flagExists true for names never written, such as SKU.B.
            SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicensePaths.cAll);
            Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "SKU.B"));
            SOLNOTECLicenseFiles.delete(folder, SOLNOTECLicensePaths.cAll);
            SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicenseFiles.freeName("SKU.C"));
            // clearFolder removes every flag, the free one included.
            SOLNOTECLicenseFiles.clearFolder(folder);
            Assert.Empty(Directory.GetFiles(folder));
            // isDevelopment follows the cDevelopment flag in the root folder, which is deleted
            // again so later tests start without it.
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
            Assert.True(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
        }

        [Fact]
        public void MissingFolderListsNothingAndReportsTheFailure()
        {
            var failures = new List<string>();
            // The hook is static, so finally resets it to keep it from reaching other tests.
            SOLNOTECLicenseFiles.onException = (label, ex) => failures.Add(label);
            try
            {
                // A missing folder gives an empty list and one report labelled "list(...)" rather
                // than an exception.
                Assert.Empty(SOLNOTECLicenseFiles.list(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
                Assert.Equal(new[] { "list(...)" }, failures);
            }
            finally { SOLNOTECLicenseFiles.onException = null; }
        }
    }

    public class LicenseBlockAndKeyTests
    {
        [Fact]
        public void LibraryStatesItsVersionAndThatVerificationIsRequired()
        {
            var library = typeof(SOLNOTECFlume).Assembly;
            Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(library));
            Assert.True(SOLNOTECLicenseFiles.licenseRequired(library));
            // This test assembly gives an empty version, and null rather than false.
            Assert.Equal("", SOLNOTECLicenseFiles.driverVersion(typeof(LicenseBlockAndKeyTests).Assembly));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseBlockAndKeyTests).Assembly));
        }

        [Fact]
        public void KeyIsSevenGroupsOfFourHexDigitsWhateverTheCase()
        {
            string mac = SOLNOTECLicenseKey.MAC();
            // MAC is adapter 0's address from CrestronEthernetHelper, in upper case.
            Assert.Equal(CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0).ToUpperInvariant(), mac);
            string key = SOLNOTECLicenseKey.getKey("SOLNOTEC.Driver", "00:10:7f:aa:bb:cc");
            Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){6}$"), key);
            // The sku and the MAC are matched without regard to case, yet one changed MAC digit
            // changes the key.
            Assert.Equal(key, SOLNOTECLicenseKey.getKey("solnotec.driver", "00:10:7F:AA:BB:CC"));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("SOLNOTEC.Driver", "00:10:7f:aa:bb:cd"));
            // A generated key passes fileKey unchanged, and a null sku gives an empty key.
            Assert.Equal(key, SOLNOTECLicenseFiles.fileKey(key));
            Assert.Equal("", SOLNOTECLicenseKey.getKey(null, mac));
        }

        [Fact]
        public void ControllerVersionIsTheCallersDefaultUntilTheControllerAnswers()
        {
            // With no reply the console command fails, so version is empty and atLeast returns the
            // caller's default, true here.
            CrestronConsole.replies.TryRemove("version", out _);
            Assert.Equal("", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(3, 0, true));
            // Of the two lines, version takes the CpuVersion value, not the one in brackets.
            CrestronConsole.replies["version"] = "MC3 Cntrl Eng [v1.601.3935.27417 (Aug 23 2022)]\r\nCpuVersion: 3.031.0015.013";
            Assert.Equal("3.031.0015.013", SOLNOTECHomeVersion.version());
            // Parts compare as numbers, so 031 counts as 31: 3.31 is met, 3.32 is not even with
            // default true, and 2.99 passes because the major part 3 is greater.
            Assert.True(SOLNOTECHomeVersion.atLeast(3, 31));
            Assert.False(SOLNOTECHomeVersion.atLeast(3, 32, true));
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 99));
        }
    }

    [Collection("controller folders")]
    public class DebugSwitchTests
    {
        static void Wait(Func<bool> condition)
        {
            // Up to 100 polls at 50 ms, about five seconds; it returns either way, and the
            // assertion after it fails on a timeout.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        }

        [Fact]
        public void FlagFilesTurnDebugOnAndOffAndLogReachesTheDisplay()
        {
            Directory.CreateDirectory(SOLNOTECLicensePaths.cDebug);
            var changes = new List<bool>();
            var shown = new List<string>();
            using var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECFlume).Assembly, "Flume", false);
            debug.onChanged = on => { lock (changes) changes.Add(on); };
            debug.Logger.displayMessage = shown.Add;
            debug.Start();
            Assert.Equal("1.0.0", debug.driverVersion);
            Assert.False(debug.isOn);
            File.WriteAllText(Path.Combine(SOLNOTECLicensePaths.cDebug, "SOLNOTEC"), "");
            Wait(() => debug.isOn);
            debug.Log("first");
            // With cAll also present, removing the SOLNOTEC flag leaves debug on; the sleeps give
            // the switch time to notice each step.
            File.WriteAllText(Path.Combine(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll), "");
            Thread.Sleep(1500);
            File.Delete(Path.Combine(SOLNOTECLicensePaths.cDebug, "SOLNOTEC"));
            Thread.Sleep(1500);
            Assert.True(debug.isOn);
            File.Delete(Path.Combine(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll));
            // Removing cAll turns debug off; changes should then hold one on and one off, with
            // none for the steps in between.
            Wait(() => { lock (changes) return changes.Count == 2; });
            Assert.False(debug.isOn);
            debug.Log("after off");
            lock (changes) Assert.Equal(new[] { true, false }, changes);
            Assert.Equal(new[] { "first" }, shown);
        }

        [Fact]
        public void StartFlagAndAlsoOnKeepDebugOn()
        {
            // The true argument turns debug on at construction, before Start and with no flag.
            using var atStart = new SOLNOTECDebugSwitch(typeof(SOLNOTECFlume).Assembly, "Flume", true);
            Assert.True(atStart.isOn);
            var changes = new List<bool>();
            // alsoOn returning true keeps debug on with no flag, and Start reports this once
            // through onChanged.
            using var requested = new SOLNOTECDebugSwitch(typeof(SOLNOTECFlume).Assembly, "Flume", false) { alsoOn = () => true };
            requested.onChanged = changes.Add;
            requested.Start();
            Assert.True(requested.isOn);
            Assert.Equal(new[] { true }, changes);
        }
    }
}
