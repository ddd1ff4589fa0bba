/*
 * The fixed controller folders that the license code names. Tests that use them share this
 * fixture, run one at a time, and leave the folders as they found them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    [CollectionDefinition("controller folders")]
    public class ControllerFoldersCollection : ICollectionFixture<ControllerFolders> { }

    public sealed class ControllerFolders : IDisposable
    {
        readonly string created; // top-most folder that did not exist before the tests
        readonly HashSet<string> before = new HashSet<string>();

        public ControllerFolders()
        {
            for (string dir = SOLNOTECLicensePaths.cRoot; dir != "/"; dir = Path.GetDirectoryName(dir))
                if (!Directory.Exists(dir)) created = dir;
            if (Directory.Exists(SOLNOTECLicensePaths.cRoot))
                before.UnionWith(Directory.EnumerateFileSystemEntries(SOLNOTECLicensePaths.cRoot, "*", SearchOption.AllDirectories));
        }

        public void Dispose()
        {
            if (created != null) { if (Directory.Exists(created)) Directory.Delete(created, true); return; }
            foreach (string entry in Directory.EnumerateFileSystemEntries(SOLNOTECLicensePaths.cRoot, "*", SearchOption.AllDirectories).Where(e => !before.Contains(e)).OrderByDescending(e => e.Length))
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
        }
    }
}
