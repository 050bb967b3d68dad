/*
 * Collects scope definitions through chained With calls, and Begin then opens them on the logger
 * in a fixed order: the name scope, the eager scopes in the order added, one scope holding all
 * properties, and then the timing scopes. Each opened scope is pushed onto a stack that Dispose
 * pops, so the scopes close in reverse order and the timer, opened last, stops before the other
 * scopes end.
 */
using ValviRex.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

internal sealed class LogScopeBuilder : ILogScopeBuilder, IDisposable
{
    private const string ScopeNamePrefix = "__";

    private readonly List<Func<ILogger, IDisposable?>> eagerScopes = new();
    private readonly List<Func<ILogger, IDisposable?>> namedLazyScopes = new();
    private readonly Dictionary<string, object?> properties = new();
    private readonly Stack<IDisposable?> scopes = new();

    public LogScopeBuilder(string name, ILogger logger)
    {
        ScopeName = name;
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    internal IStopWatch? Watch { get; set; }

    public string ScopeName { get; }
    public ILogger Logger { get; }

    public IDisposable? Begin()
    {
        if (ScopeName != null)
        {
            this.scopes.Push(Logger.BeginScope(this.ScopeName));
        }

        foreach (var eagerScopeFactory in this.eagerScopes)
        {
            this.scopes.Push(eagerScopeFactory(this.Logger));
        }

        if (this.properties.Any())
        {
            // All properties go into one scope sorted by their prefixed key, so the order does not
            // depend on insertion, and a name set twice keeps its last value.
            this.scopes.Push(this.Logger.BeginScope(this.properties.OrderBy(it => it.Key)));
        }

        foreach (var namedLazyScopeFactory in this.namedLazyScopes)
        {
            this.scopes.Push(namedLazyScopeFactory(this.Logger));
        }

        return this;
    }

    /// <summary>
    /// Prefixes each property key with a double underscore; a null name gives just the prefix.
    /// </summary>
    internal static string ToInternalName(string? name) => $"{ScopeNamePrefix}{name}";

    public ILogScopeBuilder WithObject(string name, object? value)
    {
        // Stores the value's JSON text rather than the object itself.
        this.properties[ToInternalName(name)] = JsonSerializer.Serialize(value);
        return this;
    }

    public ILogScopeBuilder WithProperty(params (string Name, object)[] properties)
    {
        foreach ((string name, var value) in properties)
        {
            this.properties[ToInternalName(name)] = value;
        }

        return this;
    }

    public ILogScopeBuilder WithProperty(IDictionary<string, object?> properties)
    {
        foreach (var it in properties)
        {
            this.properties[ToInternalName(it.Key)] = it.Value;
        }
        return this;
    }

    public ILogScopeBuilder WithScopeMessage(string messageFormat, params object?[] args)
    {
        this.eagerScopes.Add(logger => logger.BeginScope(messageFormat, args));
        return this;
    }

    public ILogScopeBuilder WithState<TState>(TState state) where TState : notnull
    {
        this.eagerScopes.Add(logger => logger.BeginScope(state));
        return this;
    }

    public ILogScopeBuilder WithTime(Predicate<long>? condition = null, LogLevel logLevel = LogLevel.Information)
    {
        // The factory runs only at Begin, so the timer starts then and reads Watch at that moment;
        // a null Watch makes Analyze create its own stopwatch.
        this.namedLazyScopes.Add(logger =>
            new Analyze(this.ScopeName, condition, logger, logLevel, this.Watch).Start());
        return this;
    }

    public void Dispose()
    {
        while (this.scopes.Count > 0)
        {
            // Null entries, where the logger returned no scope, are skipped.
            this.scopes.Pop()?.Dispose();
        }
    }
}
