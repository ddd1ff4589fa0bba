/*
 * Generic reply envelope: outcome fields plus a list of records of type T.
 */
using System.Collections.Generic;

namespace SOLNOTEC.Devices
    {
    /// <summary>Common envelope of Flume server replies.</summary>
    public class FlumeJSONReply<T>
        {
        public bool success { get; set; }
        public int code { get; set; }
        public string message { get; set; }
        public List<T> data { get; set; }
        }
    }
