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
            var scope = Logger.BeginScope(this.ScopeName);
            this.scopes.Push(scope);
        }

        foreach (var eagerScopeFactory in this.eagerScopes)
        {
            var scope = eagerScopeFactory(this.Logger);
            this.scopes.Push(scope);
        }

        if (this.properties.Any())
        {
            var scope = this.Logger.BeginScope(this.properties.OrderBy(it => it.Key));
            this.scopes.Push(scope);
        }

        foreach (var namedLazyScopeFactory in this.namedLazyScopes)
        {
            var scope = namedLazyScopeFactory(this.Logger);
            this.scopes.Push(scope);
        }

        return this;
    }

    internal static string ToInternalName(string? name) => $"{ScopeNamePrefix}{name}";

    public ILogScopeBuilder WithObject(string name, object? value)
    {
        var key = ToInternalName(name);
        var serializedValue = JsonSerializer.Serialize(value);
        this.properties[key] = serializedValue;
        return this;
    }

    public ILogScopeBuilder WithProperty(params (string Name, object)[] properties)
    {
        foreach ((string name, var value) in properties)
        {
            var key = ToInternalName(name);
            this.properties[key] = value;
        }

        return this;
    }

    public ILogScopeBuilder WithProperty(IDictionary<string, object?> properties)
    {
        foreach (var it in properties)
        {
            var key = ToInternalName(it.Key);
            this.properties[key] = it.Value;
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
        this.namedLazyScopes.Add(logger =>
            new Analyze(this.ScopeName, condition, logger, logLevel, this.Watch).Start());
        return this;
    }

    public void Dispose()
    {
        while (this.scopes.Count > 0)
        {
            var scope = this.scopes.Pop();
            scope?.Dispose();
        }
    }
}
