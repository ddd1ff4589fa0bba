/*
 * One vault entry as SOLNOTECLicenseFiles.parse splits it: KEY~SKU[~ID[~VERSION[~BUNDLE]]].
 */
namespace SOLNOTEC.License
    {
    /// <summary>A parsed vault entry; isEntry is false when the name was no entry and sku holds it whole.</summary>
    public class SkuKey
        {
        public string sku { get; set; } = string.Empty;
        public string key { get; set; } = string.Empty;
        public string id { get; set; } = string.Empty;
        public string version { get; set; } = string.Empty;
        public string bundle { get; set; } = string.Empty;
        public bool isEntry { get; set; }
        }
    }
