/*
 * Runs one cloud account session. Link checks and stores the credentials, replaces the HTTP
 * client, logs in and loads devices, then starts a poller whose timeouts call Update. Every API
 * request goes through CallApi, which renews the access token when it is missing or due, and
 * retries once after a 401. The sync lock guards the client and every request made with it, while
 * the Devices dictionary is locked on its own for inserts and snapshots. Update counts rounds so
 * that notifications and devices refresh less often than measurements, and marks sensors
 * unavailable on failures not caused by rate limiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>A Flume cloud connection and the water sensors it discovers.</summary>
    public partial class SOLNOTECFlume : SOLNOTECBaseActions
    {
        #region Constants
        /// <summary>Flume API base Web address.</summary>
        public const string cBaseUrl = "https://api.flumewater.com/";
        /// <summary>Name of the persistent leak alert rule this driver configures.</summary>
        public const string cLeakRule = "Flume Smart Leak Alert";
        #endregion
        #region Variables/Properties
        /// <summary>
        /// Replaced in Link and set to null in Dispose, always under sync; request paths read it
        /// inside that lock.
        /// </summary>
        SOLNOTECHttp http;
        /// <summary>
        /// Serializes token exchanges and API requests, so Status and Outcome read after a call
        /// belong to that same call.
        /// </summary>
        readonly object sync = new object();
        /// <summary>
        /// Null while polling is stopped or when pollingSeconds is not positive; Update and Sync
        /// work from a local copy because StopPolling can clear this field.
        /// </summary>
        SOLNOTECPolling poller;
        string configuredClient = string.Empty; //client id
        string configuredSecret = string.Empty; //client secret
        string configuredUser = string.Empty; //user name
        string configuredPassword = string.Empty; //user password
        string currentAccessToken = string.Empty; //access token from login
        string currentRefreshToken = string.Empty; //refresh token from login or refresh
        /// <summary>
        /// CallApi renews once the current UTC time passes this value minus twelve hours.
        /// </summary>
        DateTime tokenExpires = DateTime.MinValue; //access token renewal reference time
        long userId; //numeric user id from token payload
        /// <summary>
        /// Update clears this at the start of each round, then uses it to skip MarkUnavailable and
        /// to tell the poller to back off.
        /// </summary>
        bool rateLimited; //true when a refresh failure was due to the HTTP rate limit
        /// <summary>
        /// Link resets it to 0 and Update increments it before the modulus checks. With notifyEvery
        /// 5, notifications therefore run on rounds 5, 10, 15 and so on.
        /// </summary>
        int refreshCount; //number of refreshes since last sync
        /// <summary>
        /// Volatile so that a Dispose on another thread is seen by Link before it would start a new
        /// poller.
        /// </summary>
        volatile bool disposed; //dispose interlock shared with background callbacks
        int pollSeconds = 60; //seconds between refreshes, 0 to disable
        /// <summary>
        /// With the defaults of 60 seconds and 5, notifications are checked about every five
        /// minutes; devicesEvery 15 gives about every fifteen minutes.
        /// </summary>
        int notifyInterval = 5; //refreshes between notification checks, 0 to disable
        int devicesInterval = 15; //refreshes between equipment checks, 0 to disable
        /// <summary>
        /// Read only when Link builds a new client, so a change takes effect on the next Link.
        /// </summary>
        string apiUrl = ap.lc(556884587); //base address
        /// <summary>Seconds between refreshes, 0 to disable.</summary>
        public override int pollingSeconds { get => pollSeconds; set => pollSeconds = value; }
        /// <summary>Refreshes between notification checks, 0 to disable.</summary>
        public int notifyEvery { get => notifyInterval; set => notifyInterval = value; }
        /// <summary>Refreshes between equipment checks, 0 to disable.</summary>
        public int devicesEvery { get => devicesInterval; set => devicesInterval = value; }
        /// <summary>Base address.</summary>
        public string baseUrl { get => apiUrl; set => apiUrl = value; }
        /// <summary>
        /// Keyed by device id. Code that inserts or enumerates locks on this dictionary object
        /// itself.
        /// </summary>
        Dictionary<string, FlumeSensor> devices = new Dictionary<string, FlumeSensor>(); public Dictionary<string, FlumeSensor> Devices => devices; //devices discovered so far
        void SetDevices(Dictionary<string, FlumeSensor> value) { devices = value; }

        #endregion
        #region Constructors
        /// <summary>Creates a Flume cloud connection handler.</summary>
        public SOLNOTECFlume() { }
        #endregion
        #region Public Methods
        /// <summary>Assigns a diagnostic message sink.</summary>
        public void setConsole(Action<string> console)
        {
            // The sink is pushed to the client, the poller and every existing sensor so all
            // diagnostics share it; sensors created later receive it in Apply.
            onConsole = console;
            onConsole?.Invoke(ap.lc(556884553));
            if (http != null) http.onConsole = console;
            if (poller != null) poller.onConsole = console;
            // Takes the same lock as Apply, so this enumeration cannot overlap an insert.
            lock (Devices) foreach (FlumeSensor device in Devices.Values) device.onConsole = console;
        }

        /// <summary>Returns true for an HTTP status indicating invalid credentials.</summary>
        bool IsAuthenticationStatus(int status)
        {
            onConsole?.Invoke(string.Format(ap.lc(556887544), status));
            // Only these three statuses count as credential failures; every other status returns
            // false.
            return status == 400 || status == 401 || status == 403;
        }

        /// <summary>Links the driver to the cloud account and starts recurring polling.</summary>
        public bool Link(string clientId, string clientSecret, string username, string password)
        {
            onConsole?.Invoke(string.Format(ap.lc(556887504), username, pollingSeconds));
            try
            {
                // Polling stops before reconfiguring, so a running timer cannot call Update while
                // credentials and client are being replaced.
                onBegin?.Invoke(); StopPolling();
                configuredClient = (clientId ?? string.Empty).Trim(); configuredSecret = (clientSecret ?? string.Empty).Trim();
                // The password is not trimmed, unlike the other three values, so its leading or
                // trailing spaces are kept.
                configuredUser = (username ?? string.Empty).Trim(); configuredPassword = password ?? string.Empty;
                // With both tokens cleared, the first login uses the stored credentials rather
                // than an old refresh token.
                currentAccessToken = string.Empty; currentRefreshToken = string.Empty;
                // Any value that is empty after trimming ends here without creating a client; a
                // username of three spaces, for example, trims to empty.
                if (configuredClient.Length == 0 || configuredSecret.Length == 0 || configuredUser.Length == 0 || configuredPassword.Length == 0) { onInvalidLogin?.Invoke(); onEnd?.Invoke(); return false; }
                var proxy = new SOLNOTECHttp(false, true);
                proxy.onConsole = onConsole; proxy.onException = onException;
                proxy.Link(baseUrl, 15, ap.lc(556884536));
                // The old client is disposed and swapped under sync, so a request holding the lock
                // finishes with the old client before the swap.
                lock (sync) { http?.Dispose(); http = proxy; }
                // Login must come first because the later queries need its tokens. Only login
                // and device discovery can fail Link; notification and measurement results are
                // ignored.
                if (!Login() || !UpdateDevices()) { onEnd?.Invoke(); return false; }
                UpdateNotifications();
                UpdateMeasurements();
                refreshCount = 0;
                // Checks disposed so that a Dispose arriving during Link does not leave a live
                // timer behind.
                if (!disposed) StartPolling();
                onEnd?.Invoke();
                return true;
            }
            catch (Exception exception) { onException?.Invoke(ap.lc(556887465), exception); onEnd?.Invoke(); }
            return false;
        }

        /// <summary>Stops the refresh timers and clears configuration.</summary>
        public override void Dispose()
        {
            onConsole?.Invoke(ap.lc(556887430));
            // Set before the timer stops, so a Link still in progress will not start polling
            // again.
            disposed = true;
            StopPolling();
            lock (sync) { http?.Dispose(); http = null; }
        }
        #endregion
        #region Protected Methods
        /// <summary>Returns token exchange request content using the supplied credentials.</summary>
        Dictionary<string, object> TokenRequest(string client, string secret, string user, string password)
        {
            onConsole?.Invoke(ap.lc(556887442) + user);
            return new Dictionary<string, object>() { { ap.lc(556887400), ap.lc(556887417) }, { ap.lc(556887368), client }, { ap.lc(556887384), secret }, { ap.lc(556887348), user }, { ap.lc(556887417), password } };
        }

        /// <summary>Exchanges configured credentials for access and refresh tokens.</summary>
        bool Login()
        {
            onConsole?.Invoke(ap.lc(556887303) + configuredUser);
            lock (sync)
            {
                if (http == null) return false;
                http.AddDefaultHeader(ap.lc(556887315), null);
                FlumeJSONReply<FlumeJSONToken> reply = http.postJSON<FlumeJSONReply<FlumeJSONToken>>(ap.lc(556884499), TokenRequest(configuredClient, configuredSecret, configuredUser, configuredPassword), 1);
                return TryAuthenticate(reply, ap.lc(556887279));
            }
        }

        /// <summary>Exchanges the refresh token for a new access token.</summary>
        bool Renew()
        {
            onConsole?.Invoke(string.Format(ap.lc(556887281), tokenExpires));
            lock (sync)
            {
                if (http == null) return false;
                // With no refresh token, the exchange is skipped and control goes straight to a
                // full Login.
                if (currentRefreshToken.Length > 0)
                {
                    var request = new Dictionary<string, object>() { { ap.lc(556887400), ap.lc(556887241) }, { ap.lc(556887241), currentRefreshToken }, { ap.lc(556887368), configuredClient }, { ap.lc(556887384), configuredSecret } };
                    http.AddDefaultHeader(ap.lc(556887315), null);
                    FlumeJSONReply<FlumeJSONToken> reply = http.postJSON<FlumeJSONReply<FlumeJSONToken>>(ap.lc(556884499), request, 1);
                    if (http.Succeeded && TryAuthenticate(reply, ap.lc(556887205))) return true;
                    // No answer or a rate-limit outcome returns false without trying a full login,
                    // and records isOnline and rateLimited. Other failures, such as a rejected
                    // refresh token, fall through to Login.
                    if (!http.Answered || http.Outcome == HttpOutcome.Later) { isOnline = http.Answered; rateLimited = http.Outcome == HttpOutcome.Later; if (!http.Answered) onError?.Invoke(ap.lc(556887209) + http.NoAnswerReason + ap.lc(556887180)); return false; }
                }
            }
            // Runs after the lock is released; Login takes sync again itself.
            return Login();
        }

        /// <summary>Decodes the payload segment of an access token.</summary>
        FlumeJSONTokenPayload AccessTokenPayload(string accessToken)
        {
            onConsole?.Invoke(ap.lc(556887992));
            try
            {
                string[] segments = accessToken.Split('.');
                // A token with fewer than two dot-separated segments gives null.
                if (segments.Length < 2) return null;
                string payload = segments[1].Replace('-', '+').Replace('_', '/');
                // Example: a 22-character segment gives 22 % 4 = 2 and (4 - 2) % 4 = 2, so two
                // padding characters are added; a 24-character segment gives (4 - 0) % 4 = 0, so
                // none are added.
                payload += new string('=', (4 - payload.Length % 4) % 4); //token form replaces URL unsafe characters and omits padding
                // Any Base64 or JSON error falls into the catch and the method returns null.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<FlumeJSONTokenPayload>(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(payload)));
            }
            catch (Exception exception) { onException?.Invoke(ap.lc(556887992), exception); }
            return null;
        }

        /// <summary>Makes a traffic limited, single retry request to the configured API host.</summary>
        T CallApi<T>(string uri, Func<SOLNOTECHttp, T> request) where T : class
        {
            onConsole?.Invoke(ap.lc(556887959) + uri);
            // Returns before any token renewal when no client is linked.
            lock (sync) if (http == null) return null;
            // Example: a token expiring at 18:00 UTC is renewed on the first call after 06:00 UTC.
            if ((currentAccessToken.Length == 0 || DateTime.UtcNow > tokenExpires.AddHours(-12)) && !Renew()) return null; //no access token yet or access token is due for renewal
            // At most two passes; the second happens only after a first-attempt 401 led to a
            // successful renewal.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                SOLNOTECHttp proxy;
                lock (sync)
                {
                    proxy = http;
                    if (proxy == null) return null;
                    // The request runs inside the lock, so the status and outcome read next
                    // describe this call.
                    var value = request(proxy);
                    int status = proxy.Status;
                    HttpOutcome outcome = proxy.Outcome;
                    // Online only when the server answered and the outcome was not Refused.
                    isOnline = proxy.Answered && outcome != HttpOutcome.Refused;
                    rateLimited = outcome == HttpOutcome.Later;
                    if (!proxy.Answered) { onError?.Invoke(ap.lc(556887159) + uri + ap.lc(556887160) + proxy.NoAnswerReason + ap.lc(556887180)); return null; }
                    if (proxy.Succeeded) return value;
                    // A 429 is logged to the console only, not raised through onError.
                    if (status == 429) { onConsole?.Invoke(ap.lc(556887159) + uri + ap.lc(556887909)); return null; }
                    // Only a 401 on the first attempt continues to renewal; any other status, or a
                    // second 401, is reported and returns null.
                    if (status != 401 || attempt > 0) { onError?.Invoke(string.Format(ap.lc(556887068), uri, status)); return null; }
                }
                // The access token is cleared before renewing, so if Renew fails the next CallApi
                // tries to renew again instead of reusing the rejected token.
                currentAccessToken = string.Empty;
                if (!Renew()) return null;
            }
            return null;
        }

        /// <summary>Applies a discovered device, updating an existing entry or creating one.</summary>
        void Apply(FlumeJSONDevice device)
        {
            onConsole?.Invoke(ap.lc(556887855) + device.id);
            FlumeSensor target;
            bool added;
            lock (Devices)
            {
                // Lookup and insert share one lock, so two calls for the same id cannot create two
                // sensors.
                added = !Devices.TryGetValue(device.id, out target);
                if (added)
                {
                    target = new FlumeSensor(device);
                    target.onConsole = onConsole; target.onException = onException;
                    Devices[device.id] = target;
                }
            }
            // apply runs outside the lock and reports whether any field changed.
            bool changed = target.apply(device);
            // A new sensor raises only onAdd, even if apply changed it; an existing sensor raises
            // onUpdate only when something changed.
            if (added) { onConsole?.Invoke(string.Format(ap.lc(556887812), target)); onAdd?.Invoke(target); }
            else if (changed) onUpdate?.Invoke(target);
        }

        /// <summary>Returns content for an instantaneous measurement query.</summary>
        Dictionary<string, object> MeasurementRequest(string deviceId, string requestId, DateTime date, string zone)
        {
            onConsole?.Invoke(ap.lc(556887664) + deviceId + ap.lc(556885241) + requestId);
            // The date is formatted with the invariant culture, so the request text does not
            // depend on the controller's locale.
            return new Dictionary<string, object>() { { ap.lc(556887631), deviceId }, { ap.lc(556887644), requestId }, { ap.lc(556887585), date.ToString(ap.lc(556887797), CultureInfo.InvariantCulture) }, { ap.lc(556887610), zone }, { ap.lc(556887575), ap.lc(556886503) }, { ap.lc(556886509), ap.lc(556886513) } };
        }

        /// <summary>Returns the sum of the readings in a measurement reply for a key, or null when it has none.</summary>
        double? SumOfValues(Dictionary<string, List<FlumeJSONValue>> data, string key)
        {
            onConsole?.Invoke(ap.lc(556886467) + key);
            // A missing key, a null list and an empty list all give null, keeping "no data" apart
            // from a zero reading.
            if (!data.TryGetValue(key, out var values) || values == null || values.Count == 0) return null;
            // Adds every reading in the list, so readings of 1.5 and 2.0 return 3.5.
            return values.Sum(value => value.value);
        }
        #endregion
        #region Polling
        /// <summary>Starts the recurring refresh timer.</summary>
        void StartPolling()
        {
            onConsole?.Invoke(string.Format(ap.lc(556886412), pollingSeconds));
            // A zero or negative interval leaves poller null, and Update then runs only through
            // Sync.
            if (pollingSeconds <= 0) return;
            poller = new SOLNOTECPolling();
            poller.onConsole = onConsole;
            poller.onException = onException;
            // Each timer expiry calls Update, which reports back through Failed or Succeeded.
            poller.onTimedout = Update;
            poller.backoffMaximum = 10 * 60; //cap retry delay at ten minutes
            poller.Start(pollingSeconds);
        }

        /// <summary>Stops and releases the polling timer.</summary>
        void StopPolling()
        {
            onConsole?.Invoke(ap.lc(556886369));
            // The null-conditional call lets this run before polling was ever started.
            poller?.Dispose();
            poller = null;
        }

        /// <summary>Runs an immediate refresh and resets the timer.</summary>
        public void Sync()
        {
            onConsole?.Invoke(ap.lc(556886393));
            var polling = poller;
            // PollNow lets the poller run the refresh and reset its timer; without a poller,
            // Update runs directly on the caller's thread.
            if (polling != null) polling.PollNow(); else Update();
        }

        /// <summary>Refreshes measurements, notifications and equipment at diminished frequencies.</summary>
        void Update()
        {
            onConsole?.Invoke(string.Format(ap.lc(556886358), refreshCount));
            rateLimited = false; //a rate limiting failure will set this value
            // Captured before the work, so the result is reported to the poller that was running
            // when the round began.
            var polling = poller;
            refreshCount++;
            bool success = UpdateMeasurements();
            // Example with the defaults: on round 15, 15 % 5 and 15 % 15 are both 0, so
            // notifications run and then devices, but devices only if notifications succeeded.
            if (success && notifyEvery > 0 && refreshCount % notifyEvery == 0) success = UpdateNotifications();
            if (success && devicesEvery > 0 && refreshCount % devicesEvery == 0) success = UpdateDevices();
            // Rate-limited failures leave availability unchanged; any other failure marks every
            // sensor unavailable.
            if (!success && !rateLimited) MarkUnavailable();
            if (polling == null) return;
            // Only rate limiting reports Failed, so the poller backs off; other failures keep the
            // normal interval.
            if (rateLimited) polling.Failed(); else polling.Succeeded();
        }

        /// <summary>Marks all devices as unavailable.</summary>
        void MarkUnavailable()
        {
            onConsole?.Invoke(ap.lc(556886307));
            List<FlumeSensor> devices;
            // A snapshot is taken under the lock so the onUpdate callbacks run without holding it.
            lock (Devices) devices = Devices.Values.ToList();
            // Only sensors still available are changed, so onUpdate fires once per transition and
            // not on every failed round.
            foreach (FlumeSensor device in devices.Where(device => device.isAvailable))
            {
                device.isAvailable = false;
                onUpdate?.Invoke(device);
            }
        }
        #endregion
        #region Queries
        /// <summary>Returns the user device query.</summary>
        FlumeJSONReply<FlumeJSONDevice> DevicesQuery(SOLNOTECHttp proxy)
        {
            // userId is formatted into the request path, so it must be set before this query is
            // useful.
            return proxy.getJSON<FlumeJSONReply<FlumeJSONDevice>>(string.Format(ap.lc(556886320), userId), 1);
        }

        /// <summary>Returns the user notification query.</summary>
        FlumeJSONReply<FlumeJSONNotification> NotificationsQuery(SOLNOTECHttp proxy)
        {
            return proxy.getJSON<FlumeJSONReply<FlumeJSONNotification>>(string.Format(ap.lc(556886262), userId), 1);
        }
        #endregion
    }

    /// <summary>A Flume bridge or sensor as returned by the user information query.</summary>
    public class FlumeJSONDevice
    {
        #region Variables/Properties
        string _id; public string id { get => _id; set => _id = value; }
        int _type; public int type { get => _type; set => _type = value; }
        long _locationId; public long location_id { get => _locationId; set => _locationId = value; }
        string _bridgeId; public string bridge_id { get => _bridgeId; set => _bridgeId = value; }
        bool? _connected; public bool? connected { get => _connected; set => _connected = value; }
        string _batteryLevel; public string battery_level { get => _batteryLevel; set => _batteryLevel = value; }
        string _lastSeen; public string last_seen { get => _lastSeen; set => _lastSeen = value; }
        string _product; public string product { get => _product; set => _product = value; }
        FlumeJSONLocation _location; public FlumeJSONLocation location { get => _location; set => _location = value; }
        #endregion
        #region Constructors
        /// <summary>Creates a Flume device entry.</summary>
        public FlumeJSONDevice() { }
        #endregion
    }

    /// <summary>Location information attached to a Flume device.</summary>
    public class FlumeJSONLocation
    {
        #region Variables/Properties
        long _id; public long id { get => _id; set => _id = value; }
        string _name; public string name { get => _name; set => _name = value; }
        string _tz; public string tz { get => _tz; set => _tz = value; }
        #endregion
        #region Constructors
        /// <summary>Creates a Flume location entry.</summary>
        public FlumeJSONLocation() { }
        #endregion
    }
}
