using System.Globalization;

/// <summary>
/// STAND-IN. The product's own string table, which the code reads by number, is not part of this
/// source. This stand-in decodes nothing: it returns the id as decimal text, so every message,
/// parameter name, licence string and HTTP CONNECT request text built from these ids is
/// placeholder text.
/// </summary>
internal static class ResourceStringLoader
{
    internal static string GetString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
