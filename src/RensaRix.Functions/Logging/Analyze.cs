/*
 * Times a block of work from Start until disposal. When the logger has the level enabled and the
 * condition accepts the elapsed milliseconds, it logs one duration message, naming the block if a
 * name was given.
 */
namespace ValviRex.Extensions.Logging;

using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

internal readonly struct Analyze : IDisposable
{
    private static readonly Predicate<long> TrueCondition = _ => true;
    private readonly string? name;
    private readonly Predicate<long> condition;
    private readonly ILogger logger;
    private readonly LogLevel logLevel;

    private readonly IStopWatch watch;

    public Analyze(string? name, Predicate<long>? condition, ILogger logger, LogLevel logLevel, IStopWatch? watch)
    {
        this.name = name;
        this.logger = logger;
        this.logLevel = logLevel;
        // A null condition falls back to a predicate that accepts every duration, so each finished
        // block is logged.
        this.condition = condition ?? TrueCondition;
        this.watch = watch ?? new StopWatchAdapter();
    }

    public IDisposable Start()
    {
        this.watch.Start();
        return this;
    }

    public void Dispose()
    {
        this.watch.Stop();
        if (!this.logger.IsEnabled(this.logLevel))
        {
            return;
        }

        long elapsed = this.watch.ElapsedMilliseconds;

        // Example: with the condition e => e >= 1000, an elapsed 250 ms returns here without
        // logging, while 1200 ms is logged.
        if (this.condition?.Invoke(elapsed) != true)
        {
            return;
        }

        if (this.name != null)
        {
            this.logger.Log(this.logLevel, "'{Name}' finished in {Elapsed} ms.", this.name, elapsed);
        }
        else
        {
            this.logger.Log(this.logLevel, "Actions finished in {Elapsed} ms.", elapsed);
        }
    }
}
