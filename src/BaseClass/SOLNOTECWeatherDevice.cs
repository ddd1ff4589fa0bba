/*
 * Holds one weather observation as plain settable properties, with a presence flag before each
 * group of readings that tells readers whether those values mean anything. Nothing here fetches,
 * converts or validates data: a driver fills the fields and consumers check the matching has flag
 * first. The forecast, alert and onboard-sensor lists start empty rather than null. ToString also
 * uses ID, Name, temperature and humidity from SOLNOTECSensorDevice. It prints each optional group
 * as a formatted reading when its flag is set and as a shared fallback text otherwise, so every
 * group keeps its place in the output.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>A normalized weather observation, flattened for device drivers.</summary>
    public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
    {
        #region Variables/Properties
        /// <summary>
        /// Gates windSpeed, windGust, windLull and windDirection; ToString prints only speed, gust
        /// and direction when it is set, so windLull never appears in the summary.
        /// </summary>
        bool _hasWind; public bool hasWind { get => _hasWind; set => _hasWind = value; }
        double _windSpeed; public double windSpeed { get => _windSpeed; set => _windSpeed = value; }
        double _windGust; public double windGust { get => _windGust; set => _windGust = value; }
        double _windLull; public double windLull { get => _windLull; set => _windLull = value; }
        long _windDirection; public long windDirection { get => _windDirection; set => _windDirection = value; }
        /// <summary>
        /// Gates isRaining, rainRate and rainToday; the summary shows only isRaining and rainToday,
        /// and only when this is true.
        /// </summary>
        bool _hasRain; public bool hasRain { get => _hasRain; set => _hasRain = value; }
        bool _isRaining; public bool isRaining { get => _isRaining; set => _isRaining = value; }
        double _rainRate; public double rainRate { get => _rainRate; set => _rainRate = value; }
        double _rainToday; public double rainToday { get => _rainToday; set => _rainToday = value; }
        /// <summary>
        /// When false, uv holds only its default of zero and should not be read as a real index.
        /// </summary>
        bool _hasUV; public bool hasUV { get => _hasUV; set => _hasUV = value; }
        double _uv; public double uv { get => _uv; set => _uv = value; }
        bool _hasSolarRadiation; public bool hasSolarRadiation { get => _hasSolarRadiation; set => _hasSolarRadiation = value; }
        long _solarRadiation; public long solarRadiation { get => _solarRadiation; set => _solarRadiation = value; }
        /// <summary>
        /// Gates the three lightning values; ToString formats count and distance together only when
        /// this is set.
        /// </summary>
        bool _hasLightning; public bool hasLightning { get => _hasLightning; set => _hasLightning = value; }
        long _lightningDistance; public long lightningDistance { get => _lightningDistance; set => _lightningDistance = value; }
        long _lightningCount; public long lightningCount { get => _lightningCount; set => _lightningCount = value; }
        /// <summary>
        /// Starts at DateTime.MinValue because DateTime cannot be null, so a reader can tell that
        /// no strike time was assigned.
        /// </summary>
        DateTime _lightningTime = DateTime.MinValue; public DateTime lightningTime { get => _lightningTime; set => _lightningTime = value; }
        /// <summary>
        /// When false, batteryVolts is only its default of zero.
        /// </summary>
        bool _hasBattery; public bool hasBattery { get => _hasBattery; set => _hasBattery = value; }
        double _batteryVolts; public double batteryVolts { get => _batteryVolts; set => _batteryVolts = value; }
        bool _hasForecast; public bool hasForecast { get => _hasForecast; set => _hasForecast = value; }
        string _conditions = string.Empty; public string conditions { get => _conditions; set => _conditions = value; }
        /// <summary>
        /// Starts as an empty list, so ToString can read forecast.Count on a new observation;
        /// hasForecast does not gate that count.
        /// </summary>
        List<SOLNOTECWeatherForecast> _forecast = new List<SOLNOTECWeatherForecast>(); public List<SOLNOTECWeatherForecast> forecast { get => _forecast; set => _forecast = value; }
        /// <summary>
        /// DateTime.MinValue until a driver sets it, letting consumers tell an observation that has
        /// never been filled.
        /// </summary>
        DateTime _updated = DateTime.MinValue; public DateTime updated { get => _updated; set => _updated = value; }
        bool _hasAlerts; public bool hasAlerts { get => _hasAlerts; set => _hasAlerts = value; }
        /// <summary>
        /// Read together with hasAlerts; the list itself is non-null from construction.
        /// </summary>
        List<SOLNOTECWeatherAlert> _alerts = new List<SOLNOTECWeatherAlert>(); public List<SOLNOTECWeatherAlert> alerts { get => _alerts; set => _alerts = value; }
        bool _hasSensors; public bool hasSensors { get => _hasSensors; set => _hasSensors = value; }
        /// <summary>
        /// Read together with hasSensors; each entry is a SOLNOTECWeatherSensor.
        /// </summary>
        List<SOLNOTECWeatherSensor> _sensors = new List<SOLNOTECWeatherSensor>(); public List<SOLNOTECWeatherSensor> sensors { get => _sensors; set => _sensors = value; }
        bool _isStationPressure; public bool isStationPressure { get => _isStationPressure; set => _isStationPressure = value; }
        bool _hasElevation; public bool hasElevation { get => _hasElevation; set => _hasElevation = value; }
        /// <summary>
        /// Meaningful only when hasElevation is true; otherwise it stays at zero.
        /// </summary>
        double _elevation; public double elevation { get => _elevation; set => _elevation = value; }
        #endregion
        #region Constructors
        /// <summary>Creates a weather observation.</summary>
        public SOLNOTECWeatherDevice() { }
        #endregion
        #region Methods
        /// <summary>Returns a short summary of the observation.</summary>
        public override string ToString() { return ap.lc(556884887) + ID + ap.lc(556884893) + Name + ap.lc(556884833) + (hasTemperature ? string.Format(ap.lc(556885150), temperature) : ap.lc(556885180)) + ap.lc(556884853) + (hasHumidity ? string.Format(ap.lc(556885150), humidity) : ap.lc(556885180)) + ap.lc(556884857) + (hasWind ? string.Format(ap.lc(556884813), windSpeed, windGust, windDirection) : ap.lc(556885180)) + ap.lc(556885130) + (hasRain ? string.Format(ap.lc(556884827), isRaining, rainToday) : ap.lc(556885180)) + ap.lc(556885096) + string.Format(ap.lc(556884781), hasLightning ? string.Format(ap.lc(556884743), lightningCount, lightningDistance) : ap.lc(556885180), forecast.Count); }
        #endregion
    }

    /// <summary>A forecast period from a remote weather service.</summary>
    public class SOLNOTECWeatherForecast
    {
        #region Variables/Properties
        /// <summary>
        /// DateTime.MinValue marks a period whose date was never set; ToString formats it as is.
        /// </summary>
        DateTime _date = DateTime.MinValue; public DateTime date { get => _date; set => _date = value; }
        string _conditions = string.Empty; public string conditions { get => _conditions; set => _conditions = value; }
        string _icon = string.Empty; public string icon { get => _icon; set => _icon = value; }
        double _high; public double high { get => _high; set => _high = value; }
        double _low; public double low { get => _low; set => _low = value; }
        /// <summary>
        /// Stored as a whole number and printed with the other fields by ToString, with no range
        /// check.
        /// </summary>
        long _precipChance; public long precipChance { get => _precipChance; set => _precipChance = value; }
        #endregion
        #region Constructors
        /// <summary>Creates a forecast period.</summary>
        public SOLNOTECWeatherForecast() { }
        #endregion
        #region Methods
        /// <summary>Returns a short summary of the period.</summary>
        public override string ToString() { return string.Format(ap.lc(556884745), date, conditions, high, low, precipChance); }
        #endregion
    }

    /// <summary>An onboard weather sensor.</summary>
    public class SOLNOTECWeatherSensor
    {
        #region Variables/Properties
        string _id = string.Empty; public string id { get => _id; set => _id = value; }
        string _name = string.Empty; public string name { get => _name; set => _name = value; }
        SOLNOTECWeatherSensorKind _kind; public SOLNOTECWeatherSensorKind kind { get => _kind; set => _kind = value; }
        /// <summary>
        /// ToString appends an extra marker text only when this is false, and nothing when the
        /// sensor is present.
        /// </summary>
        bool _isPresent; public bool isPresent { get => _isPresent; set => _isPresent = value; }
        double _temperature; public double temperature { get => _temperature; set => _temperature = value; }
        /// <summary>
        /// Defaults to -1 rather than 0, so a sensor that never reported humidity can be told apart
        /// from a real zero reading; ToString prints the -1 unchanged.
        /// </summary>
        long _humidity = -1; public long humidity { get => _humidity; set => _humidity = value; }
        /// <summary>
        /// Printed by ToString next to kind and isWet; this class applies no unit or range to it.
        /// </summary>
        double _value; public double value { get => _value; set => _value = value; }
        bool _isWet; public bool isWet { get => _isWet; set => _isWet = value; }
        #endregion
        #region Constructors
        /// <summary>Creates an onboard sensor.</summary>
        public SOLNOTECWeatherSensor() { }
        #endregion
        #region Methods
        /// <summary>Returns a short summary of the sensor.</summary>
        public override string ToString() { return string.Format(ap.lc(556884733), id, name, kind, isPresent ? string.Empty : ap.lc(556884646), temperature, humidity, value, isWet); }
        #endregion
    }
}
