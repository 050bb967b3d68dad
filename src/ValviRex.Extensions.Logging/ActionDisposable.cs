/*
 * Times one operation and, when disposed, logs how many milliseconds it took through an ILogger.
 * StartOperation restarts the stopwatch and returns the struct boxed as IDisposable; Dispose stops
 * the clock and writes one entry only if the level is enabled and the condition accepts the
 * duration.
 */
using System;

using Microsoft.Extensions.Logging;

namespace ValviRex.Extensions.Logging
{
    internal readonly struct ActionDisposable : IDisposable
    {
        private readonly string _details;
        private readonly System.Predicate<long> _condition;
        private readonly ILogger _logger;
        private readonly LogLevel _logLevel;
        private readonly IStopwatch  _stopwatch;

        public ActionDisposable( string description, System.Predicate<long> condition, ILogger logger, LogLevel logLevel, IStopwatch stopwatch )
        {
            _details = description;
            _logger   = logger;
            _logLevel = logLevel;
            // A null condition falls back to DefaultCondition, which accepts every duration, so
            // the entry is always written when the level is enabled.
            _condition = condition ?? DefaultCondition;
            // With no stopwatch supplied, this instance gets its own.
            _stopwatch = stopwatch ?? new Stopwatch();
        }

        private static readonly System.Predicate<long> DefaultCondition = _ => true;

        public IDisposable StartOperation()
        {
            _stopwatch.StartNew();
            return this;
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            if ( _logger.IsEnabled( _logLevel ) )
            {
                var durationMs = _stopwatch.ElapsedMilliseconds;
                if ( _condition?.Invoke( durationMs ) == true )
                {
                    // With Details null only the duration is written; for example, 1234 ms logs
                    // "Duration: 1234ms".
                    if ( _details is { } )
                    {
                        _logger.Log( _logLevel, "{Details}, Duration: {DurationMs:0.#####}ms", _details, durationMs );
                    }
                    else
                    {
                        _logger.Log( _logLevel, "Duration: {DurationMs:0.#####}ms", durationMs );
                    }
                }
            }
        }
    }
}
