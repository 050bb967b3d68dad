/*
 * Describes a fluent builder that gathers scope content for a logger. Each With method returns a
 * builder, so calls chain. Begin opens the gathered scopes and returns a handle whose disposal
 * closes them again.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;

namespace ValviRex.Extensions.Logging
{
    public interface ILogScopeBuilder
    {
        ILogger Logger { get; }

        IDisposable Begin();

        ILogScopeBuilder WithObject( string name, object value );

        ILogScopeBuilder WithProperty( params ( string Name, object )[] properties );

        ILogScopeBuilder WithProperty( IDictionary<string, object> properties );

        ILogScopeBuilder WithScopeMessage( string messageFormat, params object[] args );

        ILogScopeBuilder WithState<TState>( TState state );

        /// <summary>
        /// Requests a duration entry at logLevel when the scope ends. A condition that returns
        /// false suppresses that entry, as the timing tests show.
        /// </summary>
        ILogScopeBuilder WithTime( Predicate<long> condition = null, LogLevel logLevel = LogLevel.Information );
    }
}
