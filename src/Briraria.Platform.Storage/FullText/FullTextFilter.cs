/*
 * Bundles a full-text filter's entity type, property name, group flag, search value, options and
 * FullTextData.
 */
using System;
using Briraria.Platform.Storage.Filters;

namespace Briraria.Platform.Storage.FullText;

public class FullTextFilter
{
    public Type EntityType { get; set; }
    public string PropertyName { get; set; }
    public bool IsGroup { get; set; }
    public FullTextData FullTextData { get; set; }
    public string Value { get; set; }
    public FullTextQueryOptions Options { get; set; }
}
