// Stands in for the runtime of the vendor's string hiding (class b, global namespace) that the plug-in's hidden strings call.
// It decodes nothing: it hands back a visible marker of what was hidden (the bytes as they are, or the number).

/// <summary>
/// Runtime of the hidden strings
/// </summary>
public static class b
{
    /// <summary>
    /// Returns the hidden bytes as they are, one character per byte
    /// </summary>
    public static string a(byte[] hidden)
    {
        return System.Text.Encoding.Latin1.GetString(hidden);
    }

    /// <summary>
    /// Returns a marker naming the hidden string's number
    /// </summary>
    public static string a(string text, int number)
    {
        return text + "[b#" + number + "]";
    }
}
