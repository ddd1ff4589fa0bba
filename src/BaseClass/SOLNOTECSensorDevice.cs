/*
 * The state every sensor driver reports, as plain settable properties with a presence flag before
 * each optional reading. Water meter readings sit in their own capability object, waterMeter.
 * Nothing here fetches or validates data: a driver fills the fields.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>A sensor discovered by a driver.</summary>
    public class SOLNOTECSensorDevice
    {
        #region Variables/Properties
        /// <summary>Diagnostic tracing.</summary>
        public Action<string> onConsole;
        /// <summary>An operation threw an exception.</summary>
        public Action<string, Exception> onException;
        string _id = string.Empty; public string ID { get => _id; set => _id = value; }
        string _name = string.Empty; public string Name { get => _name; set => _name = value; }
        string _manufacturer = string.Empty; public string Manufacturer { get => _manufacturer; set => _manufacturer = value; }
        string _model = string.Empty; public string Model { get => _model; set => _model = value; }
        bool _isAvailable; public bool isAvailable { get => _isAvailable; set => _isAvailable = value; }
        bool _isOn; public bool isOn { get => _isOn; set => _isOn = value; }
        DateTime _lastSeen = DateTime.MinValue; public DateTime lastSeen { get => _lastSeen; set => _lastSeen = value; }
        bool _hasBatteryLevel; public bool hasBatteryLevel { get => _hasBatteryLevel; set => _hasBatteryLevel = value; }
        long _batteryLevel; public long batteryLevel { get => _batteryLevel; set => _batteryLevel = value; }
        bool _hasTemperature; public bool hasTemperature { get => _hasTemperature; set => _hasTemperature = value; }
        double _temperature; public double temperature { get => _temperature; set => _temperature = value; }
        bool _hasHumidity; public bool hasHumidity { get => _hasHumidity; set => _hasHumidity = value; }
        double _humidity; public double humidity { get => _humidity; set => _humidity = value; }
        SOLNOTECWaterMeter _waterMeter = new SOLNOTECWaterMeter(); public SOLNOTECWaterMeter waterMeter { get => _waterMeter; set => _waterMeter = value; }
        /// <summary>True for a sensor that only reports and takes no commands.</summary>
        public virtual bool isReadOnly { get => false; }
        #endregion
        #region Constructors
        /// <summary>Creates a sensor.</summary>
        public SOLNOTECSensorDevice() { }
        #endregion
    }

    /// <summary>Water meter readings of a sensor.</summary>
    public class SOLNOTECWaterMeter
    {
        #region Variables/Properties
        bool _hasFlowRate; public bool hasFlowRate { get => _hasFlowRate; set => _hasFlowRate = value; }
        double _flowRate; public double flowRate { get => _flowRate; set => _flowRate = value; }
        bool _hasUsageToday; public bool hasUsageToday { get => _hasUsageToday; set => _hasUsageToday = value; }
        double _usageToday; public double usageToday { get => _usageToday; set => _usageToday = value; }
        bool _hasUsageMonth; public bool hasUsageMonth { get => _hasUsageMonth; set => _hasUsageMonth = value; }
        double _usageMonth; public double usageMonth { get => _usageMonth; set => _usageMonth = value; }
        #endregion
        #region Constructors
        /// <summary>Creates a water meter capability.</summary>
        public SOLNOTECWaterMeter() { }
        #endregion
    }
}
