/*
 * One search hit: primary key, optional score, string-keyed highlight collections, and sort
 * values.
 */
using System.Collections.Generic;

namespace Briraria.Platform.Storage.FullText;

public class FullTextResultHit
{
    public object PrimaryKeyValue { get; set; }
    public double? Score { get; set; }
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> Highlights { get; set; }
    public object[] SortValues { get; set; }
}
