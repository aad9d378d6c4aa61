/*
 * Reuses GreaterLessInOperationSet over nullable and plain DateTime, adding no members.
 */
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class DateTimeOperationSet : GreaterLessInOperationSet<System.DateTime?, System.DateTime>
{
}
