/*
 * Stand-in for the Flume cloud, written from what SOLNOTECFlume sends. It serves HTTP with
 * HttpListener on a loopback prefix, from a JSON data file that it reads again for each request.
 * Its replies use the library's FlumeJSON* classes, and the names of paths, fields and the
 * authorization header come from the same hidden-string accessor, so it never needs their text.
 * Tokens live in memory only: a restarted server knows none of the tokens it gave out before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace FlumeServer
{
    /// <summary>The data file of the stand-in server.</summary>
    public class FlumeServerData
    {
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public long user_id { get; set; }
        public long expires_in { get; set; }
        public int requests_per_minute { get; set; }
        public List<FlumeJSONDevice> devices { get; set; } = new List<FlumeJSONDevice>();
        public List<FlumeJSONNotification> notifications { get; set; } = new List<FlumeJSONNotification>();
        /// <summary>Per-minute volumes for each device id; the last one is for the current minute.</summary>
        public Dictionary<string, List<double>> readings { get; set; } = new Dictionary<string, List<double>>();
    }

    /// <summary>Serves the Flume API on one loopback prefix.</summary>
    public class FlumeCloud : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string dataFile;
        readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>(); // token, expiry (UTC)
        readonly HashSet<string> refreshTokens = new HashSet<string>();
        readonly Queue<DateTime> recent = new Queue<DateTime>(); // request times within the last minute
        Thread thread;

        public FlumeCloud(string prefix, string dataFile)
        {
            this.dataFile = dataFile;
            listener.Prefixes.Add(prefix);
        }

        /// <summary>Starts answering requests on a thread of its own.</summary>
        public void Start()
        {
            listener.Start();
            thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    try { Handle(context); } catch (Exception ex) { Console.WriteLine("FlumeServer: " + ex.Message); }
                    finally { context.Response.Close(); }
                }
            }) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            listener.Close();
            thread?.Join();
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            FlumeServerData data = JsonConvert.DeserializeObject<FlumeServerData>(File.ReadAllText(dataFile));
            string path = request.Url.AbsolutePath.TrimStart('/');
            string body = new StreamReader(request.InputStream).ReadToEnd();
            if (RateLimited(data.requests_per_minute)) { Reply(context, 429, new FlumeJSONReply<object>() { message = "too many requests" }); return; }
            if (request.HttpMethod == "POST" && path == ap.lc(556884499)) { Token(context, data, JObject.Parse(body)); return; }
            string authorization = request.Headers[ap.lc(556887315)] ?? string.Empty;
            DateTime expires;
            bool live;
            lock (accessTokens) live = authorization.StartsWith("bearer ") && accessTokens.TryGetValue(authorization.Substring(7), out expires) && expires > DateTime.UtcNow;
            if (!live) { Reply(context, 401, new FlumeJSONReply<object>() { message = "unauthorized" }); return; }
            Match query = Regex.Match(path, "^users/" + data.user_id + "/devices/([^/]+)/query$");
            if (request.HttpMethod == "GET" && path == string.Format(ap.lc(556886320), data.user_id)) Reply(context, 200, new FlumeJSONReply<FlumeJSONDevice>() { success = true, data = data.devices });
            else if (request.HttpMethod == "GET" && path == string.Format(ap.lc(556886262), data.user_id)) Reply(context, 200, new FlumeJSONReply<FlumeJSONNotification>() { success = true, data = data.notifications });
            else if (request.HttpMethod == "POST" && query.Success) Query(context, data, query.Groups[1].Value, JObject.Parse(body));
            else Reply(context, 404, new FlumeJSONReply<object>() { message = "not found" });
        }

        /// <summary>True when this request is past the number allowed in a minute; 0 allows any number.</summary>
        bool RateLimited(int perMinute)
        {
            lock (recent)
            {
                DateTime now = DateTime.UtcNow;
                while (recent.Count > 0 && now - recent.Peek() > TimeSpan.FromMinutes(1)) recent.Dequeue();
                recent.Enqueue(now);
                return perMinute > 0 && recent.Count > perMinute;
            }
        }

        /// <summary>The password and refresh grants.</summary>
        void Token(HttpListenerContext context, FlumeServerData data, JObject request)
        {
            string grant = (string)request[ap.lc(556887400)];
            bool client = (string)request[ap.lc(556887368)] == data.client_id && (string)request[ap.lc(556887384)] == data.client_secret;
            bool granted;
            if (grant == ap.lc(556887417)) granted = client && (string)request[ap.lc(556887348)] == data.username && (string)request[ap.lc(556887417)] == data.password;
            else if (grant == ap.lc(556887241)) lock (refreshTokens) granted = client && refreshTokens.Remove((string)request[ap.lc(556887241)] ?? string.Empty);
            else granted = false;
            if (!granted) { Reply(context, 400, new FlumeJSONReply<FlumeJSONToken>() { code = 400, message = "invalid grant" }); return; }
            DateTime expires = DateTime.UtcNow.AddSeconds(data.expires_in);
            string payload = JsonConvert.SerializeObject(new FlumeJSONTokenPayload() { user_id = data.user_id, exp = new DateTimeOffset(expires).ToUnixTimeSeconds() });
            var token = new FlumeJSONToken()
            {
                access_token = Base64Url("{\"alg\":\"none\"}") + "." + Base64Url(payload) + "." + Base64Url(Guid.NewGuid().ToString()),
                refresh_token = Guid.NewGuid().ToString("N"),
                expires_in = data.expires_in,
                token_type = "bearer"
            };
            lock (accessTokens) accessTokens[token.access_token] = expires;
            lock (refreshTokens) refreshTokens.Add(token.refresh_token);
            Reply(context, 200, new FlumeJSONReply<FlumeJSONToken>() { success = true, data = new List<FlumeJSONToken>() { token } });
        }

        /// <summary>For each query, the device's readings from its since value on, under its request id.</summary>
        void Query(HttpListenerContext context, FlumeServerData data, string deviceId, JObject request)
        {
            List<double> volumes = data.readings.TryGetValue(deviceId, out var found) ? found : new List<double>();
            var results = new Dictionary<string, List<FlumeJSONValue>>();
            foreach (JToken query in request["queries"] ?? new JArray())
            {
                DateTime since = DateTime.ParseExact((string)query[ap.lc(556887585)], ap.lc(556887797), CultureInfo.InvariantCulture);
                DateTime now = LocalNow((string)query[ap.lc(556887610)]);
                DateTime minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
                results[(string)query[ap.lc(556887644)]] = volumes
                    .Select((volume, index) => (at: minute.AddMinutes(index - volumes.Count + 1), volume))
                    .Where(reading => reading.at >= since)
                    .Select(reading => new FlumeJSONValue() { datetime = reading.at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), value = reading.volume })
                    .ToList();
            }
            Reply(context, 200, new FlumeJSONReply<Dictionary<string, List<FlumeJSONValue>>>() { success = true, data = new List<Dictionary<string, List<FlumeJSONValue>>>() { results } });
        }

        /// <summary>The time now in the named zone; UTC for a zone this machine does not know.</summary>
        static DateTime LocalNow(string zone)
        {
            try { return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, zone ?? string.Empty); }
            catch (Exception) { return DateTime.UtcNow; }
        }

        static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static void Reply(HttpListenerContext context, int status, object reply)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
