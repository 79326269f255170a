/*
 * String and Guid helpers used across the library.
 */
namespace DalviZa.Platform.Extensions;

public static class CommonExtensions
{
    /// <summary>
    /// Null, empty or only white space.
    /// </summary>
    public static bool IsNull(this string s) => string.IsNullOrWhiteSpace(s);

    public static bool NotNull(this string s) => !s.IsNull();

    public static bool EqualsIgnoreCase(this string s, string value) => string.Equals(s, value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The 32 hex digits without hyphens.
    /// </summary>
    public static string ToNoSplitString(this Guid guid) => guid.ToString("N");
}
