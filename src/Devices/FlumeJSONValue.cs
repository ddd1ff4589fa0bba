/*
 * One reading: a timestamp string and a value that may be null.
 */
namespace SOLNOTEC.Devices
    {
    /// <summary>One timestamped value from a Flume query.</summary>
    public class FlumeJSONValue
        {
        public string datetime { get; set; }
        public double? value { get; set; }
        }
    }
