/*
 * Fixed texts of the Flume driver.
 */
namespace SOLNOTEC.Devices
    {
    /// <summary>Fixed texts of Flume records.</summary>
    public static class FlumeJSONStrings
        {
        /// <summary>Shown for a name, maker or model that the server has not given.</summary>
        public const string unknownStatus = "Unknown";
        }
    }
