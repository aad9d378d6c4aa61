/*
 * Index search arguments: result size, field and direction sort pairs, sort values, an optional
 * search-after flag, and a highlight switch.
 */
using System;
using Briraria.Platform.Storage.Ordering;

namespace Briraria.Platform.Storage.FullText;

public class IndexerSearchArgs
{
    public int Size { get; set; }
    public Tuple<string, SortDirection>[] SortFields { get; set; }
    public object[] SortValues { get; set; }
    public bool? ShouldSearchAfter { get; set; }
    public bool IncludeHighlight { get; set; }
}
