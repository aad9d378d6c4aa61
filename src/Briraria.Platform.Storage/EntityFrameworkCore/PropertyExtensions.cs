/*
 * Reads storage settings kept as annotations on EF Core properties: whether a property counts as
 * case-sensitive, and the property name held in its UpperPropertyRef annotation.
 */
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.EntityFrameworkCore;

public static class PropertyExtensions
{
    public static bool IsCaseSensitive(this IProperty property)
    {
        // Properties declared on a type assignable to TvpOperations.IKeyRecord count as
        // case-sensitive whatever their annotation says.
        if (property.DeclaringType.ClrType.IsAssignableTo(typeof(TvpOperations.IKeyRecord)))
        {
            return true;
        }
        var annotation = property.FindAnnotation("CaseSensitive");
        if (annotation == null)
        {
            return false;
        }
        // A missing annotation and a null value both give false; a value that is not a bool makes
        // the cast throw.
        return (bool?)annotation.Value ?? false;
    }
    
    public static string GetUpperPropertyRef(this IProperty property)
    {
        // A null property or a missing annotation both give null.
        var annotation = property?.FindAnnotation("UpperPropertyRef");
        if (annotation == null)
        {
            return null;
        }
        return (string)annotation.Value;
    }
}
