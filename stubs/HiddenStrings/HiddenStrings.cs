/*
 * Stand-in for the hidden-string accessor through which the protected build hides the project's
 * own texts. It decodes nothing: every id comes back as its number in invariant-culture text, so
 * the code runs and each hidden text shows as its number.
 */
using System.Globalization;

/// <summary>Hidden-string accessor of the BaseClass and Devices code; returns the id as text.</summary>
public static class ap
{
    /// <summary>Returns the id as text.</summary>
    public static string lc(int id) { return id.ToString(CultureInfo.InvariantCulture); }
}

/// <summary>Hidden-string accessor of the SDK code; returns the id as text.</summary>
public static class CommandFactory
{
    /// <summary>Returns the id as text.</summary>
    public static string GetCommand(int id) { return id.ToString(CultureInfo.InvariantCulture); }
}
