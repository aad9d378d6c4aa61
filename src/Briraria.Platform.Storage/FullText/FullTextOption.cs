/*
 * Full-text search settings. Defaults are 10000 for the database batch and 1000 for the search
 * size, with highlights filled separately. Every other setting defaults to zero, false or null.
 */
namespace Briraria.Platform.Storage.FullText;

public class FullTextOption
{
    public int FullTextDbBatchSize { get; set; } = 10000;
    public int FullTextSearchSize { get; set; } = 1000;
    public int? StandardDbBatchSize { get; set; }
    public bool UseCaching { get; set; }
    public bool FillHighlightsSeparately { get; set; } = true;
    public bool CacheCurrentPage { get; set; }
    public int NextPagesMaxCountToCache { get; set; }
}
