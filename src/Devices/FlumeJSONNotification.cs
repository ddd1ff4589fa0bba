/*
 * Data holders for a notification record and its extra data. They carry no logic and are filled by
 * whatever deserializes the server's reply.
 */
namespace SOLNOTEC.Devices
    {
    /// <summary>Notification record from the Flume server.</summary>
    public class FlumeJSONNotification
        {
        public long id { get; set; }
        public string device_id { get; set; }
        public int type { get; set; }
        public string title { get; set; }
        public string message { get; set; }
        public bool read { get; set; }
        /// <summary>
        /// Kept as the raw text; nothing here parses it into a date.
        /// </summary>
        public string created_datetime { get; set; }
        public FlumeJSONNotificationExtra extra { get; set; }
        }

    /// <summary>Extra data attached to a Flume notification.</summary>
    public class FlumeJSONNotificationExtra
        {
        public string event_rule_name { get; set; }
        }
    }
