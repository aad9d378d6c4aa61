/*
 * Reuses GreaterLessInOperationSet over nullable and plain decimal, adding no members.
 */
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class DecimalOperationSet : GreaterLessInOperationSet<decimal?, decimal>
{
}
