namespace Briraria.Platform.Metadata;

public static class StringExtension
{
    /// <summary>
    /// Splits a full type name at its last '.' into namespace and name.
    /// </summary>
    public static (string ns, string name) Deconstruct(this string fullName)
    {
        var index = fullName.LastIndexOf('.');
        return index < 0 ? (string.Empty, fullName) : (fullName[..index], fullName[(index + 1)..]);
    }
}
