/*
 * A device's button list on its owner's UI. The constructor builds the list through newList, which
 * a subclass overrides to choose the kind of list.
 */
using System;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public abstract class CPLLCSDKDeviceButtonList
    {
        #region Fields

        /// <summary>Diagnostic tracing.</summary>
        public Action<string> onConsole;

        protected CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner _owner;
        private readonly BaseClass.SOLNOTECListButtonsDevice _device;

        #endregion Fields

        #region Constructors

        protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner, BaseClass.SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            _list = newList(item, number);
        }

        #endregion Constructors

        #region Methods

        protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);

        public Type getDeviceType() { return _device.GetType(); }

        public ICPLLCOwner getUI() { return _owner; }

        public BaseClass.SOLNOTECListButtonsDevice getDevice() { return _device; }

        #endregion Methods
    }
}
