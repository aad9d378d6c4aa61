/*
 * Annotation key for table hints, which resolves to "Thinktecture:Relational:TableHints".
 */
namespace Thinktecture.EntityFrameworkCore.Internal;

public static class ThinktectureRelationalAnnotationNames
{
    private const string _PREFIX = "Thinktecture:Relational:";

    public const string TABLE_HINTS = _PREFIX + "TableHints";
}
