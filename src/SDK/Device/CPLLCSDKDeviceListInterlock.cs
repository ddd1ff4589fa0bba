/*
 * Builds the device's button list as an interlock list and logs each step to the console; Current
 * and setMode cast _list back to that type, so they quietly do nothing when _list is of another
 * type or null.
 */
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        #region Constructors

        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }

        #endregion Constructors

        #region Methods

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(CommandFactory.GetCommand(556921757), getDeviceType().Name, item, number));

            // Gives the list the UI, the device's coverType, a fixed 100, and the caller's item
            // and number.
            return new CPLLCSDKExtensionUIListInterlock(getUI(), getDevice().coverType, 100, item, number);
        }

        #endregion Methods

        #region Properties

        public string Current
        {
            get
            {
                // Returns an empty string instead of null when there is no interlock list or no
                // current entry.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        public void setMode(string mode)
        {
            // The log comes before the cast, so the message is written even when the mode call is
            // skipped.
            onConsole?.Invoke(CommandFactory.GetCommand(556921684) + getDeviceType().Name + CommandFactory.GetCommand(556885224) + mode);

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }

        #endregion Properties
    }
}
