/*
 * Holds full-text search results: batch and proved hits, a total count, a notification and
 * additional data. It also answers whether an ordering field is a full-text field. The field list
 * is read from AdditionalData once and then cached.
 */
using System.Collections.Generic;
using System.Linq;
using Briraria.Platform.Common.Extensions;

namespace Briraria.Platform.Storage.FullText;

public class FullTextData
{
    private const string AdditionalDataAllFields = "AdditionalDataAllFields";
    private string[] _fullTextFields;
    public List<FullTextResultHit> BatchHits { get; set; }
    public List<FullTextResultHit> ProvedHits { get; set; } = new();
    public int? TotalCount { get; set; }
    public string Notification { get; set; }
    public Dictionary<string, object> AdditionalData { get; set; }

    private IEnumerable<string> FullTextFields
    {
        get
        {
            // A non-null result is kept, so later calls skip the dictionary lookup.
            if (_fullTextFields == null)
            {
                return _fullTextFields = GetFullTextFields();
            }

            return _fullTextFields;
        }
    }

    public bool IsFullTextField(string orderFieldName)
    {
        // The score field name matches as given; other names are first-letter-lowercased before
        // lookup, so "Title" is checked as "title".
        return orderFieldName == IIndexedSearchService.ScoreFieldName || FullTextFields.Contains(orderFieldName.ToFirstLetterLowerCase());
    }

    /// <summary>
    /// AdditionalData must be set before the first check. A missing key yields an empty list.
    /// </summary>
    private string[] GetFullTextFields()
    {
        return AdditionalData
            .TryGetValue(AdditionalDataAllFields, out var value)
            ? value as string[]
            : System.Array.Empty<string>();
    }
}
