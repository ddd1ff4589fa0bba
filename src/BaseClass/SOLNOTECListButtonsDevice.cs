/*
 * A device shown on an extension's UI as a list of buttons; coverType selects how the buttons look.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>A device whose UI is a list of buttons.</summary>
    public class SOLNOTECListButtonsDevice
    {
        #region Variables/Properties
        int _coverType; public int coverType { get => _coverType; set => _coverType = value; }
        #endregion
        #region Constructors
        /// <summary>Creates a button list device.</summary>
        public SOLNOTECListButtonsDevice() { }
        #endregion
    }
}
