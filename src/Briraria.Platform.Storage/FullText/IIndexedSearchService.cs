/*
 * Full-text search service that initializes a filter, runs a search with indexer arguments and
 * fills highlights. All three calls take the same FullTextFilter, and search and highlighting also
 * share IndexerSearchArgs.
 */
using System.Threading.Tasks;
using System.Threading;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.FullText;

public interface IIndexedSearchService
{
    public const string ScoreFieldName = "_FtScore"; // Для совместимости с элементом hitMember в SearchArgs
    /// <summary>
    /// The pre and post tags are a matching open and close pair, so text placed between them forms
    /// one marked span.
    /// </summary>
    public const string HightlightPreTag = "<highlight>";
    public const string HightlightPostTag = "</highlight>";

    Task InitFilterAsync(FullTextFilter fullTextFilter,
        CancellationToken cancellationToken = default);

    Task SearchAsync(FullTextFilter fullTextFilter,
        IndexerSearchArgs searchArgs,
        CancellationToken cancellationToken = default);

    Task FillHighlightsAsync(FullTextFilter fullTextFilter,
        IndexerSearchArgs searchArgs,
        CancellationToken cancellationToken = default);
}
