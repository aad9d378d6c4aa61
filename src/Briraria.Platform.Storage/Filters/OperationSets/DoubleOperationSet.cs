/*
 * Reuses GreaterLessInOperationSet over nullable and plain double, adding no members.
 */
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class DoubleOperationSet : GreaterLessInOperationSet<double?, double>
{
}
