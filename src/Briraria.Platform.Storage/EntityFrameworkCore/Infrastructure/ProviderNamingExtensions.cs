using System.Text;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

/// <summary>
/// Reads the "UseProviderNaming" annotation that the model, entity and property builders write.
/// </summary>
public static class ProviderNamingExtensions
{
    private const string UseProviderNaming = "UseProviderNaming";

    public static bool GetUseProviderNaming(this IMutableModel model) =>
        model.FindAnnotation(UseProviderNaming)?.Value as bool? ?? false;

    /// <summary>The entity's own setting, else the model's; on when neither says (the model's naming is on).</summary>
    public static bool GetUseProviderNaming(this IMutableEntityType entityType) =>
        entityType.FindAnnotation(UseProviderNaming)?.Value as bool?
        ?? entityType.Model.FindAnnotation(UseProviderNaming)?.Value as bool? ?? true;

    /// <summary>The property's own setting, else its entity's.</summary>
    public static bool GetUseProviderNaming(this IMutableProperty property) =>
        property.FindAnnotation(UseProviderNaming)?.Value as bool? ?? property.DeclaringType.ContainingEntityType.GetUseProviderNaming();

    /// <summary>Re-cases the identifiers of raw SQL with <paramref name="func"/>; string literals and quoted names stay.</summary>
    public static string ToProviderNaming(this string sql, Func<char, char> func)
    {
        var result = new StringBuilder(sql.Length);
        char? quote = null;
        foreach (var c in sql)
        {
            if (quote == null && c is '\'' or '"')
                quote = c;
            else if (quote == c)
                quote = null;

            result.Append(quote == null ? func(c) : c);
        }
        return result.ToString();
    }
}
