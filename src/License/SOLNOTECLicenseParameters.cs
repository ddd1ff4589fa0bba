/*
 * Where a driver assembly embeds its license block, and how the block states the driver version
 * and whether license verification is required.
 */
namespace SOLNOTEC.License
    {
    /// <summary>Name and patterns of the license block embedded in a driver assembly.</summary>
    public static class SOLNOTECLicenseParameters
        {
        /// <summary>The block is the resource named assembly name + this suffix.</summary>
        public const string cLicenseResourceSuffix = ".license";

        /// <summary>Group 1 is the driver version.</summary>
        public const string regexSureVersion       = @"Version:\s*([0-9.]+)";

        /// <summary>Group 1 states whether license verification is required.</summary>
        public const string regexSureIntegrity     = @"License verification required:\s*(\w+)";

        /// <summary>The word that makes verification required.</summary>
        public const string cIntegrityYes          = "yes";
        }
    }
