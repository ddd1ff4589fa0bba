/*
 * The rest of the Flume session: TryAuthenticate keeps the tokens of a successful token exchange,
 * and the three updates load the devices, the leak notifications and the measurements through
 * CallApi, raising onUpdate for each sensor whose visible state changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECFlume
    {
        #region Protected Methods
        /// <summary>Keeps the tokens of a successful token reply; reports a failed one. Called under sync.</summary>
        bool TryAuthenticate(FlumeJSONReply<FlumeJSONToken> reply, string label)
        {
            onConsole?.Invoke("TryAuthenticate(" + label + ")");
            FlumeJSONToken token = reply?.data?.FirstOrDefault();
            FlumeJSONTokenPayload payload = http.Succeeded && !string.IsNullOrEmpty(token?.access_token) ? AccessTokenPayload(token.access_token) : null;
            if (payload != null)
            {
                currentAccessToken = token.access_token;
                // A reply without a refresh token keeps the old one.
                if (!string.IsNullOrEmpty(token.refresh_token)) currentRefreshToken = token.refresh_token;
                tokenExpires = DateTime.UtcNow.AddSeconds(token.expires_in);
                userId = payload.user_id;
                http.AddDefaultHeader(ap.lc(556887315), token.token_type + " " + token.access_token);
                isOnline = true;
                return true;
            }
            isOnline = http.Answered && http.Outcome != HttpOutcome.Refused;
            rateLimited = http.Outcome == HttpOutcome.Later;
            if (IsAuthenticationStatus(http.Status)) onInvalidLogin?.Invoke();
            else onError?.Invoke(label + ": " + (!http.Answered ? http.NoAnswerReason : http.Succeeded ? "no valid token" : "status " + http.Status + " " + reply?.message));
            return false;
        }

        /// <summary>Loads the devices and applies each sensor; false when the server gave no reply.</summary>
        bool UpdateDevices()
        {
            onConsole?.Invoke("UpdateDevices()");
            FlumeJSONReply<FlumeJSONDevice> reply = CallApi(string.Format(ap.lc(556886320), userId), DevicesQuery);
            if (reply == null) return false;
            // Type 2 is a sensor; type 1 is a bridge, which is not kept.
            foreach (FlumeJSONDevice device in reply.data ?? new List<FlumeJSONDevice>()) if (device.type == 2) Apply(device);
            return true;
        }

        /// <summary>Sets each sensor's leak from the unread leak notifications; false when the server gave no reply.</summary>
        bool UpdateNotifications()
        {
            onConsole?.Invoke("UpdateNotifications()");
            FlumeJSONReply<FlumeJSONNotification> reply = CallApi(string.Format(ap.lc(556886262), userId), NotificationsQuery);
            if (reply == null) return false;
            List<FlumeJSONNotification> notifications = reply.data ?? new List<FlumeJSONNotification>();
            foreach (FlumeSensor sensor in SensorSnapshot())
            {
                bool leak = notifications.Any(notification => !notification.read && notification.device_id == sensor.ID && notification.extra?.event_rule_name == cLeakRule);
                if (sensor.applyLeak(leak)) onUpdate?.Invoke(sensor);
            }
            return true;
        }

        /// <summary>Queries flow and usage totals for each sensor; false when any sensor had no reply.</summary>
        bool UpdateMeasurements()
        {
            onConsole?.Invoke("UpdateMeasurements()");
            bool success = true;
            foreach (FlumeSensor sensor in SensorSnapshot())
            {
                DateTime now = sensor.localNow();
                string uri = "users/" + userId + "/devices/" + sensor.ID + "/query";
                var content = new Dictionary<string, object>() { { "queries", new[] {
                    MeasurementRequest(sensor.ID, "flow", now.AddMinutes(-1), sensor.TimeZone),
                    MeasurementRequest(sensor.ID, "today", now.Date, sensor.TimeZone),
                    MeasurementRequest(sensor.ID, "month", new DateTime(now.Year, now.Month, 1), sensor.TimeZone) } } };
                var reply = CallApi(uri, proxy => proxy.postJSON<FlumeJSONReply<Dictionary<string, List<FlumeJSONValue>>>>(uri, content, 1));
                if (reply == null) { success = false; continue; }
                Dictionary<string, List<FlumeJSONValue>> data = reply.data?.FirstOrDefault();
                if (data != null && sensor.applyUsage(SumOfValues(data, "flow"), SumOfValues(data, "today"), SumOfValues(data, "month"))) onUpdate?.Invoke(sensor);
            }
            return success;
        }

        /// <summary>The known sensors, copied under the Devices lock.</summary>
        List<FlumeSensor> SensorSnapshot()
        {
            lock (Devices) return Devices.Values.ToList();
        }
        #endregion
    }
}
