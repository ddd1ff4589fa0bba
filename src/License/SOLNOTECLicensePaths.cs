using Crestron.SimplSharp;

namespace SOLNOTEC.License
    {
    /// <summary>
    /// Filesystem layout and SKU-token constants for the SOLNOTEC license system.
    ///
    /// Directories:
    ///   <c>/user/Data/ThirdParty/SOLNOTEC</c>              Vault shared by every driver.
    ///   <c>/user/Data/ThirdParty/SOLNOTEC/extensions</c>   Extension flags.
    ///   <c>/user/Data/ThirdParty/SOLNOTEC/force</c>        Force-override flags.
    ///   <c>/user/Data/ThirdParty/SOLNOTEC/debug</c>        Debug flags.
    /// </summary>
    public static class SOLNOTECLicensePaths
        {
        /// <summary>Bundle-SKU prefix; e.g. "SOLNOTEC.SOLNOTEC.Toolkit" is the Toolkit bundle.</summary>
        public const string cBundlePrefix     = "SOLNOTEC.SOLNOTEC.";

        /// <summary>Bundle symbol <see cref="SOLNOTECLicenseFiles.bundleSku(string)"/> expands: <c>SOLNOTEC.SOLNOTEC.Toolkit</c> is the Toolkit bundle.</summary>
        public const string cToolkit          = "Toolkit";

        // MARK: Directories

        /// <summary>Root of the shared vault on every controller.</summary>
        public const string cRoot        = "/user/Data/ThirdParty/SOLNOTEC";

        /// <summary>Extension flags directory.</summary>
        public const string cExtensions  = "/user/Data/ThirdParty/SOLNOTEC/extensions";

        /// <summary>Force-override flags directory.</summary>
        public const string cForce       = "/user/Data/ThirdParty/SOLNOTEC/force";

        /// <summary>Debug flags directory.</summary>
        public const string cDebug       = "/user/Data/ThirdParty/SOLNOTEC/debug";

        // MARK: Well-known file / key tokens

        /// <summary>Development-mode flag file name.</summary>
        public const string cDevelopment = "SOLNOTEC.Development.flag";

        /// <summary>Site-wide license SKU.</summary>
        public const string cSiteSku     = "SOLNOTEC.SOLNOTEC.Site";

        /// <summary>Flag file name covering every driver (<c>ALL</c>).</summary>
        public const string cAll         = "ALL";

        /// <summary>Segment separator in entry/flag names.</summary>
        public const char   cSep         = '~';

        /// <summary>Key token for an invalid key.</summary>
        public const string cBadKey      = "INVALID-KEY";

        /// <summary>Key token for a missing key.</summary>
        public const string cNoKey       = "NO-KEY";

        /// <summary>Key token of free entries.</summary>
        public const string cFreeKey     = "FREE";

        /// <summary>
        /// Known bundle names. <see cref="SOLNOTECLicenseFiles.isBundle"/> is the membership test.
        /// </summary>
        public static readonly string[] cBundles = { cToolkit };
        }
    }
