/*
 * Data shapes for a token reply and its decoded payload. They only hold values; nothing here
 * checks expiry or validity.
 */
namespace SOLNOTEC.Devices
    {
    /// <summary>Token reply from the Flume server.</summary>
    public class FlumeJSONToken
        {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public long expires_in { get; set; }
        public string token_type { get; set; }
        }

    /// <summary>Payload of a Flume access token.</summary>
    public class FlumeJSONTokenPayload
        {
        public long user_id { get; set; }
        public long exp { get; set; }
        }
    }
