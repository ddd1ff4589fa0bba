/*
 * The extension device that owns the UI on which button lists are shown. The library's caller
 * implements it and hands it in; a list shows its state through it.
 */
namespace SOLNOTEC.SDK.Extension
{
    /// <summary>The owner of an extension UI.</summary>
    public interface ICPLLCOwner
    {
        /// <summary>Shows <paramref name="value"/> in the UI property named <paramref name="item"/>.</summary>
        void setUIValue(string item, string value);
    }
}
