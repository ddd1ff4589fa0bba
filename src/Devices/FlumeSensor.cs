/*
 * Keeps one water sensor's state current from server records. apply takes a device record (name,
 * location, timezone, connectivity, battery, last contact), applyUsage takes flow and usage
 * totals, and applyLeak takes the leak state. Each returns true only when the visible state
 * changed, judged by comparing the ToString summary before and after; apply also compares
 * lastSeen. apply has to run first to matter: it sets the connectivity flag that applyUsage copies
 * into isAvailable, and it resolves the timezone that localNow uses.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
    {
    /// <summary>Flume water sensor device; a <see cref="SOLNOTECSensorDevice"/>. Readings flow through the <see cref="waterMeter"/>
    /// capability; <see cref="isOn"/> reports a leak; <see cref="batteryLevel"/> is populated from the
    /// vendor's coarse Low/Medium/Full battery string.</summary>
    public class FlumeSensor : SOLNOTECSensorDevice
        {
        /// <summary>
        /// Written only by apply (a missing flag counts as true). applyUsage copies it into
        /// isAvailable again, so a usage update cannot mark a sensor available that the last device
        /// record reported as disconnected.
        /// </summary>
        private bool _connected;                        // vendor connectivity flag; availability tracking
        /// <summary>
        /// Replaced only when apply sees a new non-empty timezone id. It stays null when resolution
        /// fails, and localNow then falls back to the controller's clock.
        /// </summary>
        private TimeZoneInfo tzInfo;                    // resolved from the location's timezone id; null if unknown

        private string _locationId = string.Empty;      // Flume location id (string-safe)
        /// <summary>Flume location id assigned by the server.</summary>
        public string LocationId { get { return _locationId; } }
        private void setLocationId(string value) { _locationId = value; }

        private string _timeZone = string.Empty;        // vendor IANA tz ids, e.g. "America/New_York"
        /// <summary>Vendor timezone identifier (IANA) for this sensor's physical location.</summary>
        public string TimeZone { get { return _timeZone; } }
        private void setTimeZone(string value) { _timeZone = value; }

        private string _bridgeId = string.Empty;
        /// <summary>Parent bridge id, if the sensor reports one.</summary>
        public string BridgeId { get { return _bridgeId; } }
        private void setBridgeId(string value) { _bridgeId = value; }

        private string _battery = string.Empty;         // coarse string from Flume
        /// <summary>Battery state as reported by Flume, lower case (<c>low</c>, <c>medium</c>, or <c>full</c>).</summary>
        public string Battery { get { return _battery; } }
        private void setBattery(string value) { _battery = value; }

        /// <summary>
        /// Always true; the sensor only reports and takes no commands.
        /// </summary>
        public override bool isReadOnly { get { return true; } }

        /// <summary>Summary line; also used to detect changes.</summary>
        public override string ToString()
            {
            // The string doubles as a change fingerprint for apply and applyUsage. Only the fields
            // written here (name, id, availability, leak, the three readings and the battery text)
            // count as changes; location id, bridge id, timezone and the numeric batteryLevel do
            // not.
            return string.Format( "{0} ({1}) | Avail: {2} | Leak: {3} | Flow: {4}",
                Name, ID, (isAvailable ? "Yes" : "No"), (isOn ? "Yes" : "No"), waterMeter.flowRate
                ) + string.Format( " GPM | Today: {0} | Month: {1} | Battery: {2}",
                waterMeter.usageToday, waterMeter.usageMonth, Battery
                );
            }

        public FlumeSensor(FlumeJSONDevice device)
            {
            ID    = device.id;
            // Placeholders until apply supplies a location name; Manufacturer is never replaced in
            // this class.
            Name  = FlumeJSONStrings.unknownStatus;
            Manufacturer = FlumeJSONStrings.unknownStatus;
            Model = string.IsNullOrEmpty(device.product) ? FlumeJSONStrings.unknownStatus : device.product;

            waterMeter.hasFlowRate    = true;           // Flume sensors expose a current flow rate
            waterMeter.hasUsageToday  = true;           // Flume sensors expose today's consumed total
            waterMeter.hasUsageMonth  = true;           // Flume sensors expose month-to-date consumed total
            hasBatteryLevel = true;                     // Flume sensors report a coarse battery state
            // Stays false until apply copies in the connectivity flag, so a sensor that has had no
            // device record reads as unavailable.
            isAvailable     = false;                    // unknown until the first sensor query confirms
            }

        /// <summary>Applies a device record from the server; returns true if anything visible changed.</summary>
        public bool apply(FlumeJSONDevice device)
            {
            onConsole?.Invoke( string.Format( "apply({0}): connected = {1}, battery = {2}, lastSeen = {3}",
                Name, device.connected, device.battery_level, device.last_seen ) );
            // lastSeen is not part of ToString, so it is appended here; a newer contact time alone
            // makes apply return true.
            string before = ToString() + lastSeen.ToString();

            string locationName = device.location?.name;
            // A blank or missing location name keeps the current Name instead of clearing it.
            if( !string.IsNullOrWhiteSpace( locationName ) ) Name = locationName.Trim();
            setLocationId( device.location_id.ToString( CultureInfo.InvariantCulture ) );
            setBridgeId( device.bridge_id ?? string.Empty );
            // A missing or empty tz keeps the previous zone. The id is only re-resolved when it
            // differs, so repeated records with the same tz skip the lookup.
            if( !string.IsNullOrEmpty( device.location?.tz ) && device.location.tz != TimeZone )
                {
                setTimeZone( device.location.tz );
                tzInfo = resolveTimeZone( TimeZone );
                }

            // Read by applyUsage as well, which is why it is kept in a field and not only written
            // to isAvailable.
            _connected  = device.connected ?? true;     // missing flag counts as connected
            isAvailable = _connected;

            // Trimmed and lowercased so that " Medium" maps like "medium". An empty value leaves
            // both Battery and batteryLevel unchanged.
            string battery = ( device.battery_level ?? string.Empty ).Trim().ToLowerInvariant();
            if( battery.Length > 0 )
                {
                setBattery( battery );
                // Coarse mapping, e.g. "medium" gives 50. An unrecognised non-empty string is
                // still stored in Battery and shows in ToString, but batteryLevel keeps its
                // previous number.
                if( battery == "low" ) batteryLevel = 10;
                else if( battery == "medium" ) batteryLevel = 50;
                else if( battery == "full" ) batteryLevel = 100;
                }

            DateTime seen;
            // A timestamp with no offset is taken as UTC and then converted to the controller's
            // local time, not the sensor's timezone. An empty or unparseable value leaves lastSeen
            // as it was.
            if( !string.IsNullOrEmpty( device.last_seen ) &&
                DateTime.TryParse( device.last_seen, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out seen ) )
                lastSeen = seen.ToLocalTime();

            return before != ToString() + lastSeen.ToString();
            }

        /// <summary>Applies flow rate and usage totals (missing values keep the previous reading); returns true if anything changed.</summary>
        public bool applyUsage(double? flow, double? today, double? month)
            {
            onConsole?.Invoke( string.Format( "applyUsage({0}): flow = {1}, today = {2}, month = {3}", Name, flow, today, month ) );
            string before = ToString();
            // Flow is kept to 2 decimals and the totals to 1, so tiny jitter below that does not
            // count as a change; e.g. a flow of 1.234 is stored as 1.23. A null value keeps the
            // previous reading.
            if( flow.HasValue )  waterMeter.flowRate   = Math.Round( flow.Value, 2 );
            if( today.HasValue ) waterMeter.usageToday = Math.Round( today.Value, 1 );
            if( month.HasValue ) waterMeter.usageMonth = Math.Round( month.Value, 1 );
            // Re-applies the connectivity flag from the last apply, so a usage update alone cannot
            // change availability.
            isAvailable = _connected;
            return before != ToString();
            }

        /// <summary>Sets the leak state; returns true if it changed.</summary>
        public bool applyLeak(bool leak)
            {
            onConsole?.Invoke( string.Format( "applyLeak({0}): {1}", Name, leak ) );
            // Returning false for an unchanged state means repeated identical leak reports produce
            // no change.
            if( isOn == leak ) return false;
            isOn = leak;
            return true;
            }

        /// <summary>Current time in the sensor's timezone; the controller's local time if that timezone is unknown.</summary>
        public DateTime localNow()
            {
            onConsole?.Invoke( "localNow() for " + Name );
            // Uses the timezone resolved in apply to give the wall-clock time at the sensor's
            // location.
            if( tzInfo != null ) return TimeZoneInfo.ConvertTimeFromUtc( DateTime.UtcNow, tzInfo );
            return DateTime.Now;
            }

        private TimeZoneInfo resolveTimeZone(string id)
            {
            onConsole?.Invoke( "resolveTimeZone(" + Name + "): " + id );
            try
                {
                // Any exception here, such as an id the system has no entry for, is caught below
                // and yields null, which makes localNow use local time.
                return TimeZoneInfo.FindSystemTimeZoneById( id );
                }
            catch( Exception )
                {
                onConsole?.Invoke( "resolveTimeZone(" + Name + "): unknown timezone " + id + ", using local time" );
                }
            return null;
            }

        }
    }
