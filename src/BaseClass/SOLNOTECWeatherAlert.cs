/*
 * A weather alert and the kinds of onboard weather sensor, as held by SOLNOTECWeatherDevice.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>A weather alert from a remote weather service.</summary>
    public class SOLNOTECWeatherAlert
    {
        #region Constructors
        /// <summary>Creates a weather alert.</summary>
        public SOLNOTECWeatherAlert() { }
        #endregion
    }

    /// <summary>Kind of an onboard weather sensor.</summary>
    public enum SOLNOTECWeatherSensorKind
    {
        Unknown
    }
}
