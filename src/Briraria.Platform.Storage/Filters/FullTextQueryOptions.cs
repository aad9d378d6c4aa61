/*
 * Full-text filter options; Converter is a string tagged StringAsEnum over
 * FullTextFilterConverter.
 */
using System;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters;

public class FullTextQueryOptions
{
    [StringAsEnum(typeof(FullTextFilterConverter))]
    public string Converter { get; set; }
}
