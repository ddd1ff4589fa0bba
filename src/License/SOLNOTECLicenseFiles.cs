/*
 * Builds, parses and maintains the tilde-separated flag file names kept in the license vault
 * folders, and reads the license block embedded as a resource in a driver assembly. entryName,
 * freeName, siteName and bundleName all funnel into flagName, which sanitises the ID and version
 * and drops trailing empty segments; parse reverses that into a SkuKey by position. The file
 * helpers wrap SOLNOTECFile calls, catch every error, report it through onException and fall back
 * to an empty, false or null result. onConsole and onException are static, so all callers share
 * one pair of handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
    {
    using fp = SOLNOTECLicensePaths;

    /// <summary>
    /// Naming, parsing, and file-flag helpers for the shared license vault and the extensions folder.
    /// Entry/flag format:   <c>KEY~SKU[~ID[~VERSION[~BUNDLE]]]</c>   (2–5 tokens; file name = entry text).
    /// The driver version lives inside the license block embedded in the driver assembly; read it back with <see cref="driverVersion"/>.
    /// </summary>
    public static class SOLNOTECLicenseFiles
        {
        /// <summary>Called before each operation begins, so the panel console identifies the running step.</summary>
        public static Action<string>                onConsole;

        /// <summary>
        /// Called when a file operation failed. Label names the operation; Exception carries the cause. Best-effort; never thrown.
        /// </summary>
        public static Action<string, Exception>     onException;

        // file filter matching every entry/flag name
        private const string cEntryFilter = "*~*";

        // MARK: - vault maintenance

        /// <summary>
        /// Creates the vault, extensions and debug folders if missing.
        /// </summary>
        public static void ensureDirs()
            {
            // All three folders sit in one try, so a failure on one skips the folders after it.
            onConsole?.Invoke( "ensureDirs()" );
            try
                {
                SOLNOTECFile.EnsureDirectory( SOLNOTECLicensePaths.cRoot );
                SOLNOTECFile.EnsureDirectory( SOLNOTECLicensePaths.cExtensions );
                SOLNOTECFile.EnsureDirectory( SOLNOTECLicensePaths.cDebug );
                }
            catch( Exception ex ) { onException?.Invoke( "ensureDirs()", ex ); }
            }

        /// <summary>Deletes every flag file (<c>*~*</c>) in the folder; leaves the folder itself in place.</summary>
        /// <param name="folder">Vault root or the extensions folder.</param>
        public static void clearFolder(string folder)
            {
            onConsole?.Invoke( $"clearFolder({folder})" );
            try
                {
                // A failed listing ends the loop. delete catches its own errors, so one file that
                // cannot be deleted does not stop the rest.
                foreach( var name in SOLNOTECFile.List( folder, cEntryFilter ) )
                    delete( folder, name );
                }
            catch( Exception ex ) { onException?.Invoke( "clearFolder(...)", ex ); }
            }

        /// <summary>
        /// Flag/license file name <c>KEY~SKU~ID~VERSION~BUNDLE</c>, with the key normalized by <see cref="fileKey"/>, the ID by <see cref="fileId"/>
        /// and the version by <see cref="fileVersion"/>. Trailing empty parts are omitted: KEY~SKU, KEY~SKU~ID, KEY~SKU~ID~VERSION;
        /// the bundle is added only if it is a known bundle.
        /// </summary>
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
            {
            onConsole?.Invoke( $"entryName(sku = {sku}, id = {id}, version = {version}, bundle = {bundle})" );
            // Only the key goes through fileKey here; ID and version are cleaned inside flagName.
            return flagName( fileKey( key ), sku, id, version, bundle );
            }

        private static string flagName(string key, string sku, string id, string version, string bundle)
            {
            onConsole?.Invoke( $"flagName(sku = {sku}, id = {id}, version = {version}, bundle = {bundle})" );

            // The SKU is written unchanged, so it must not contain '~', or parse would shift every
            // later segment.
            string keyFolder = $"{key}~{sku}";      // KEY~SKU
            string fileID      = fileId( id );
            string fileVersion = SOLNOTECLicenseFiles.fileVersion( version );
            

            // A known bundle forces all five segments, even empty ones, e.g. "KEY~SKU~~~B", so
            // parse still finds the bundle in the fifth slot.
            string bundleAssociated = ( isBundle( bundle ) ) ? bundle : string.Empty;
            if( bundleAssociated != string.Empty )
                return $"{keyFolder}~{fileID}~{fileVersion}~{bundleAssociated}";

            // An empty ID is still written as an empty slot, e.g. "KEY~SKU~~1.2", so the version
            // stays fourth.
            if( fileVersion != string.Empty )
                return $"{keyFolder}~{fileID}~{fileVersion}";
            
            // Example: entryName("SKU.X", " ab-12 ", "id#7", "v1.2.3") gives
            // "AB-12~SKU.X~id7~1.2.3".
            if( fileID != string.Empty )
                return $"{keyFolder}~{fileID}";
            
            return keyFolder;                       // ID, VERSION, BUNDLE empty
            }

        /// <summary>
        /// Digits and dots of <paramref name="version"/>, at most 16 characters; "" if none.
        /// </summary>
        public static string fileVersion(string version)
            {
            onConsole?.Invoke( "fileVersion(...)" );
            // Example: "v1.2.3-beta" gives "1.2.3"; null or all-letter input gives "".
            string b = string.Empty;
            string d = ( version ?? string.Empty ).Trim();
            for( int e = 0; e < d.Length; e++ )
                {
                char c = d[e];
                // Checked before appending, so the result never exceeds 16 characters; later
                // characters are dropped.
                if( b.Length == 16 ) break;
                if( c == '.' || ( c >= '0' && c <= '9' ) ) b += c.ToString();
                }
            return b;
        }

        /// <summary>
        /// ASCII letters and digits of <paramref name="id"/>, at most 32 characters; "" if none.
        /// </summary>
        public static string fileId(string id)
            {
            onConsole?.Invoke( "fileId(...)" );
            // Example: "id#7" gives "id7"; case is kept and non-ASCII letters are dropped.
            string b = string.Empty;
            string d = ( id ?? string.Empty ).Trim();
            for( int e = 0; e < d.Length; e++ )
                {
                char c = d[e];
                // Checked before appending, so the result never exceeds 32 characters.
                if( b.Length == 32 ) break;
                if( ( c >= '0' && c <= '9' ) || ( c >= 'A' && c <= 'Z' ) || ( c >= 'a' && c <= 'z' ) ) b += c.ToString();
                }
            return b;
        }

        /// <summary>
        /// Trimmed, uppercased key; <see cref="fp.cBadKey"/> when empty, <see cref="fp.cNoKey"/> when longer than 64 characters
        /// or containing anything but hex digits and dashes.
        /// </summary>
        public static string fileKey(string key)
            {
            onConsole?.Invoke( "fileKey(...)" );
            // Example: " ab-12 " gives "AB-12"; "" or null gives the invalid-key token; "XYZ"
            // gives the no-key token. A key made by getKey (34 hex digits and dashes) passes
            // unchanged.
            string  h = ( key ?? string.Empty ).Trim().ToUpper();
            if( h == string.Empty ) return fp.cBadKey;
            if( h.Length > 64 ) return fp.cNoKey;
            foreach( var c in h )
                if( c != '-' && ( c < '0' || c > '9' ) && ( c < 'A' || c > 'F' ) )
                    return fp.cNoKey;
            return h;
        }

        /// <summary>Free entry <c>FREE~SKU~ID~VERSION</c>, trailing empty segments omitted.</summary>
        /// <param name="sku">SKU to stamp.</param>
        /// <param name="id">Optional ID the file is valid for.</param>
        /// <param name="version">Optional version segment written after the ID segment.</param>
        public static string freeName(string sku, string id = "", string version = "")
            {
            onConsole?.Invoke( $"freeName(sku = {sku}, id = {id}, version = {version})" );
            // The free key is used as is, without fileKey, and a bundle is never attached.
            return flagName( fp.cFreeKey, sku, id, version, string.Empty );
            }

        /// <summary>True if the entry carries the free key.</summary>
        public static bool isFree(SkuKey sk)
            {
            onConsole?.Invoke( $"isFree(sku = {sk.sku})" );
            // Only a parsed entry counts; a bare name that did not split into 2 to 5 segments is
            // never free, whatever its text.
            return sk.isEntry && string.Equals( sk.key, fp.cFreeKey, StringComparison.Ordinal );
            }

        /// <summary>Site license entry <c>KEY~SITE-SKU</c>.</summary>
        public static string siteName(string key)
            {
            onConsole?.Invoke( "siteName(...)" );
            // Example: key "ab12" gives "AB12~SOLNOTEC.SOLNOTEC.Site".
            return entryName( fp.cSiteSku, key );
            }

        /// <summary>True if <paramref name="bundle"/> is a known bundle.</summary>
        public static bool isBundle(string bundle)
            {
            onConsole?.Invoke( $"isBundle(bundle = {bundle})" );
            // Array.IndexOf uses plain string equality, so the match is case-sensitive and exact.
            return !string.IsNullOrEmpty( bundle ) && Array.IndexOf( fp.cBundles, bundle ) >= 0;
            }

        /// <summary>Bundle SKU (<see cref="fp.cBundlePrefix"/> + bundle) for a known bundle name; empty if not.</summary>
        public static string bundleSku(string bundle)
            {
            onConsole?.Invoke( $"bundleSku(bundle = {bundle})" );
            if( !isBundle( bundle ) ) return string.Empty;
            return $"{fp.cBundlePrefix}{bundle}";
            }

        /// <summary>Bundle name for a bundle SKU; empty if the SKU is no bundle SKU.</summary>
        public static string bundleOfSku(string sku)
            {
            onConsole?.Invoke( $"bundleOfSku(sku = {sku})" );
            // Exact, case-sensitive comparison against prefix plus name; bundleSku does the
            // reverse.
            foreach( var b in fp.cBundles )
                if( string.Equals( sku, $"{fp.cBundlePrefix}{b}", StringComparison.Ordinal ) ) return b;
            return string.Empty;
            }

        /// <summary>Bundle license entry <c>KEY~&lt;bundle SKU&gt;</c>.</summary>
        /// <param name="bundle">Bare bundle name — its SKU is <see cref="bundleSku(string)"/>.</param>
        /// <param name="key">Key, normalized via <see cref="fileKey(string)"/>.</param>
        public static string bundleName(string bundle, string key)
            {
            onConsole?.Invoke( $"bundleName(bundle = {bundle})" );
            return entryName( bundleSku( bundle ), key );
            }

        /// <summary>Writes the empty flag file <c>folder/name</c> atomically (idempotent — leaves an existing one alone).</summary>
        public static void writeFlag(string folder, string name)
            {
            onConsole?.Invoke( $"writeFlag({folder}, {name})" );
            flag( folder, name );
            }

        /// <summary>Creates <c>folder/name</c> (empty) if it doesn't already exist; idempotent.</summary>
        private static void flag(string folder, string name)
            {
            onConsole?.Invoke( $"flag({folder}, {name})" );
            // Check-then-write: an existing file is left as is, and its contents are never
            // compared.
            try
                { if( !SOLNOTECFile.Exists( folder, name ) ) SOLNOTECFile.WriteAtomic( folder, name, string.Empty ); }
            catch( Exception ex ) { onException?.Invoke( "flag(...)", ex ); }
            }

        /// <summary>Deletes a flag file by folder and name.</summary>
        public static void delete(string folder, string name)
            {
            onConsole?.Invoke( $"delete({folder}, {name})" );
            try
                { SOLNOTECFile.Delete( folder, name ); }
            catch( Exception ex ) { onException?.Invoke( "delete(...)", ex ); }
            }

        /// <summary>Parses an entry/flag name <c>KEY~SKU[~ID[~VERSION[~BUNDLE]]]</c> into a <see cref="SkuKey"/>.</summary>
        /// <remarks>With fewer than 2 or more than 5 segments <c>isEntry</c> is false and the whole name is the SKU; missing segments are empty;
        /// a key equal to <see cref="fp.cBadKey"/> is returned empty.</remarks>
        public static SkuKey parse(string name)
            {
            onConsole?.Invoke( $"parse(name = {name})" );
            // Empty segments are kept by Split, which is what lets positional slots such as
            // "KEY~SKU~~1.2" parse back correctly.
            string[] items = ( name ?? string.Empty ).Split('~');

            // Example: "ALL" has 1 segment, so isEntry is false and the SKU is "ALL";
            // "A~B~C~D~E~F" has 6 segments and likewise stays whole.
            bool isEntry = items.Length >= 2 && items.Length <= 5;
            SkuKey sk = new SkuKey
                {
                sku = isEntry ? items[1] : name ?? string.Empty,
                key = isEntry && items[0] != fp.cBadKey ? items[0] : string.Empty,

                id = isEntry && items.Length >= 3 ? items[2] : string.Empty,
                version = isEntry && items.Length >= 4 ? items[3] : string.Empty,
                bundle = isEntry && items.Length == 5 ? items[4] : string.Empty,

                isEntry = isEntry
                };

            return sk;
            }

        /// <summary>Flag names under <paramref name="folder"/> as parsed entries.</summary>
        public static List<SkuKey> list(string folder)
            {
            onConsole?.Invoke( $"list(folder = {folder})" );
            var entries = new List<SkuKey>();
            try
                {
                // Every name matching "*~*" is parsed, including ones with more than 5 segments;
                // those come back with isEntry false.
                foreach( var name in SOLNOTECFile.List( folder, cEntryFilter ) )
                    entries.Add( parse( name ) );
                }
            catch( Exception ex ) { onException?.Invoke( "list(...)", ex ); }
            // If listing fails part way, the entries already parsed are returned.
            return entries;
        }

        /// <summary>Reads the driver version from the license block embedded in the assembly; empty string if absent.</summary>
        public static string driverVersion(System.Reflection.Assembly assembly)
            {
            onConsole?.Invoke( "driverVersion(...)" );
            // An empty block, whether missing or unreadable, never matches, so the result is "".
            Match match = Regex.Match( blockForAssembly(assembly), SOLNOTECLicenseParameters.regexSureVersion );
            if( !match.Success ) return string.Empty;
            return match.Groups[1].Value;
            }

        /// <summary>Whether the license block embedded in the assembly states that license verification is required.</summary>
        /// <remarks>
        /// Returns true/false when stated (case-insensitive), otherwise null.
        /// </remarks>
        public static bool? licenseRequired(System.Reflection.Assembly assembly)
            {
            onConsole?.Invoke( "licenseRequired(...)" );
            Match match = Regex.Match( blockForAssembly(assembly), SOLNOTECLicenseParameters.regexSureIntegrity, RegexOptions.IgnoreCase );
            if( !match.Success ) return null;
            // Any value other than the yes token, in any case, gives false; only a missing match
            // gives null.
            return string.Equals( match.Groups[1].Value, SOLNOTECLicenseParameters.cIntegrityYes, StringComparison.OrdinalIgnoreCase );
            }

        private static string blockForAssembly(System.Reflection.Assembly assembly)
            {
            onConsole?.Invoke( "blockForAssembly(...)" );
            try
                {
                // Resource names carry a namespace prefix, so only the end is compared,
                // case-insensitively.
                string suffix = assembly.GetName().Name + SOLNOTECLicenseParameters.cLicenseResourceSuffix;
                // The first matching resource is read, and the loop returns at that point.
                foreach( var name in assembly.GetManifestResourceNames() )
                    if( name.EndsWith( suffix, StringComparison.OrdinalIgnoreCase ) )
                        using( var stream = assembly.GetManifestResourceStream( name ) )
                        using( var reader = new StreamReader( stream ) )
                            return reader.ReadToEnd();
                }
            catch( Exception ex ) { onException?.Invoke( "blockForAssembly(...)", ex ); }
            return string.Empty;
            }

        /// <summary>
        /// True if the development flag file exists in the vault.
        /// </summary>
        public static bool isDevelopment()
            {
            onConsole?.Invoke( "isDevelopment()" );
            // A failed check counts as no development flag.
            try { return SOLNOTECFile.Exists( SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment ); }
            catch( Exception ex ) { onException?.Invoke( "isDevelopment()", ex ); }
            return false;
            }

        /// <summary>True if <paramref name="folder"/> holds the flag file <paramref name="sku"/> or the <see cref="fp.cAll"/> flag.</summary>
        /// <returns>False if neither exists or the check failed.</returns>
        public static bool flagExists(string folder, string sku)
            {
            onConsole?.Invoke( $"flagExists({folder}, {sku})" );
            try
                {
                // The driver's own flag is checked before the ALL flag; either one is enough.
                if( SOLNOTECFile.Exists( folder, sku ) ) return true;
                if( SOLNOTECFile.Exists( folder, SOLNOTECLicensePaths.cAll ) ) return true;
                }
            catch( Exception ex ) { onException?.Invoke( "flagExists(...)", ex ); }
            return false;
            }
        }
    }
