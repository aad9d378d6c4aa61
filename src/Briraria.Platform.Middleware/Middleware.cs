namespace Briraria.Platform.Middleware;

/// <summary>A step of a pipeline, called with its context.</summary>
public delegate Task Delegate<TContext>(TContext context);

/// <summary>A pipeline member: does its work and calls <c>next</c> to go on.</summary>
public interface IMiddleware<TContext>
{
    Task InvokeAsync(TContext context, Delegate<TContext> next);
}

/// <summary>Chains middleware in the order they are used; the last <c>next</c> completes.</summary>
public class Builder<TContext>
{
    private readonly List<IMiddleware<TContext>> _middlewares = [];

    public Builder<TContext> Use(IMiddleware<TContext> middleware)
    {
        _middlewares.Add(middleware);
        return this;
    }

    public Delegate<TContext> Build()
    {
        Delegate<TContext> pipeline = _ => Task.CompletedTask;
        for (var i = _middlewares.Count - 1; i >= 0; i--)
        {
            var middleware = _middlewares[i];
            var next = pipeline;
            pipeline = context => middleware.InvokeAsync(context, next);
        }
        return pipeline;
    }
}

/// <summary>Decides whether a configured middleware takes part in a pipeline.</summary>
public interface IMiddlewareFilter
{
    bool CanUse(MiddlewareUse use);
}

/// <summary>Lets every configured middleware take part.</summary>
public class MiddlewareFilter : IMiddlewareFilter
{
    public bool CanUse(MiddlewareUse use) => true;
}
