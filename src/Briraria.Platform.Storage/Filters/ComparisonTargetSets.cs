/*
 * Wraps a typed comparison value over the base class's untyped ObjectValue and turns it into an
 * expression-tree operand. CreateExpression reads StorageConfiguration from the service provider.
 * When parameter binding is off, it logs a warning and emits a converted constant; otherwise it
 * emits the value as a converted constant parameter. The list type wraps several raw values and
 * builds an array expression from them.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Configurations;
using Briraria.Platform.Logging;

namespace Briraria.Platform.Storage.Filters;

public class ComparisonTargetSet<TNullable> : ComparisonTargetSet
{
    public TNullable Value
    {
        // ObjectValue must hold a TNullable, or null when TNullable accepts null; otherwise the
        // cast throws.
        get => (TNullable)base.ObjectValue;
        set => base.ObjectValue = value;
    }

    public ComparisonTargetSet()
    {
    }

    public ComparisonTargetSet(TNullable value)
    {
        Value = value;
    }

    public override Expression CreateExpression(Expression member, IServiceProvider serviceProvider)
    {
        var storageConfiguration = serviceProvider.GetRequiredService<IOptions<StorageConfiguration>>().Value;

        if (!storageConfiguration.UseParameterBindingIntoQuery)
        {
            // This warning is logged on every expression built while the setting is false.
            serviceProvider.GetRequiredService<ITimeLogger<ComparisonTargetSet>>()
                .LogWarning("UseParameterBindingIntoQueryFalse", "StorageConfiguration.UseParameterBindingIntoQuery = false. Config has obsolete value");
            return member.ConvertedConstant(Value);
        }

        return member.ConvertedConstantAsParameter(Value);
    }
}

public class ComparisonTargetSetList<TItem> : System.Collections.Generic.List<ComparisonTargetSet<TItem>>,
    IComparisonTargetSetList
{
    public ComparisonTargetSetList() : base()
    {
    }

    /// <summary>
    /// With no arguments the list starts empty; a null array makes Select throw
    /// ArgumentNullException.
    /// </summary>
    public ComparisonTargetSetList(params TItem[] items) : base(
        items.Select(i => new ComparisonTargetSet<TItem>(i)))
    {
    }

    public NewArrayExpression CreateArrayExpression()
    {
        // Projects each wrapper back to its raw Value before handing the sequence to the
        // NewArrayExpression extension.
        return this.Select(x => x.Value).NewArrayExpression();
    }
}
