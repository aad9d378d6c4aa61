/*
 * Tags middleware as either the query kind or the mutation kind.
 */
namespace Briraria.Platform.Storage.Middleware;

public enum MiddlewareType
{
    Query,
    Mutation,
}
