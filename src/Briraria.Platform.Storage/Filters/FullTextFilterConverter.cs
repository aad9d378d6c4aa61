/*
 * Lists three full-text filter conversions: Text, Classif and Autocomplete.
 */
namespace Briraria.Platform.Storage.Filters;

public enum FullTextFilterConverter
{
    Text,
    Classif,
    Autocomplete
}
