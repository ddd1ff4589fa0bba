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
        protected readonly int _coverType;
        protected readonly int _size;
        protected readonly string _item;
        protected readonly int _number;

        #endregion Fields

        #region Constructors

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner ui, int coverType, int size, string item, int number)
        {
            _ui = ui;
            _coverType = coverType;
            _size = size;
            _item = item;
            _number = number;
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
