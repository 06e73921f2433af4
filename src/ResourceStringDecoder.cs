using System.Globalization;

/// <summary>
/// The program's own texts are hidden behind numeric ids; this build keeps them hidden and hands
/// back the id's decimal text, never empty and never holding a format brace.
/// </summary>
internal static class ResourceStringDecoder
{
    public static string GetString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
