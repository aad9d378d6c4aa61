/*
 * Holds a filter lambda, per-type section lambdas that can be set after creation, and a flag to
 * skip the query root.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Features.CustomFilterByEntity;

interface IFilterPredicate
{
    LambdaExpression Filter { get; }
    IReadOnlyDictionary<Type, LambdaExpression> Sections { set; get; }
    bool SkipQueryRoot { get; }
}
