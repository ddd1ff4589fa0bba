/*
 * A list of buttons on an extension's UI, named by item; the subclass decides what pressing and
 * showing them means. CPLLCSDKExtensionUIListInterlock keeps one mode current at a time and shows
 * each change through the owner.
 */
namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        #region Fields

        protected readonly ICPLLCOwner _ui;
        protected readonly string _item;

        #endregion Fields

        #region Constructors

        /// <remarks>The cover type, size and number of buttons are how the UI draws the list; no list
        /// here reads them.</remarks>
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner ui, int coverType, int size, string item, int number)
        {
            _ui = ui;
            _item = item;
        }

        #endregion Constructors
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        #region Constructors

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner ui, int coverType, int size, string item, int number)
            : base(ui, coverType, size, item, number)
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>The current mode; null before the first setMode.</summary>
        public string Current { get; private set; }

        /// <summary>Makes <paramref name="mode"/> the one current mode and shows it on the owner's UI.</summary>
        public void setMode(string mode)
        {
            if (mode == Current) return;
            Current = mode;
            _ui?.setUIValue(_item, mode);
        }

        #endregion Properties
    }
}
