/*
 * Collects scope state for one log call and opens all of it in Begin, pushing each opened scope
 * onto a stack that Dispose unwinds in reverse. The registration methods only record data or
 * factory lambdas, and nothing touches the logger until Begin. Begin opens, in order, the Details
 * string scope, then message and state scopes, then one scope holding every prefixed property
 * sorted by key, and last the timers. Because of that order the timers are disposed first, and
 * their entries are written while the other scopes are still open.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ValviRex.Extensions.Logging
{
    internal sealed class LogScopeBuilder : ILogScopeBuilder, IDisposable
    {
        /// <summary>
        /// Prepended to every property key the builder stores; GetScopeProperties looks up details
        /// under the same prefixed name.
        /// </summary>
        private const string PropertyNamePrefix = "__";

        /// <summary>
        /// Null unless set; each ActionDisposable then creates its own stopwatch.
        /// </summary>
        private IStopwatch           _stopwatch;
        private readonly List<Func<ILogger, IDisposable>> ScopesBeforeTime = new List<Func<ILogger, IDisposable>>();
        private readonly List<Func<ILogger, IDisposable>> TimerScopes = new List<Func<ILogger, IDisposable>>();
        private readonly Dictionary<string, object> InternalProperties     = new Dictionary<string, object>();
        private readonly Stack<IDisposable> DisposableStack                = new Stack<IDisposable>();

        internal IStopwatch Stopwatch
        {
            get => _stopwatch;
            set => _stopwatch = value;
        }

        public string Details { get; }

        public ILogger Logger { get; }

        public LogScopeBuilder( string Details, ILogger Logger )
        {
            this.Details  = Details;
            // Details may be null and then opens no string scope; a null logger is rejected here
            // rather than failing later in Begin.
            this.Logger   = Logger ?? throw new System.ArgumentNullException( nameof(LogScopeBuilder.Logger) );
        }

        public IDisposable Begin()
        {
            if ( Details is { } )
            {
                DisposableStack.Push( Logger.BeginScope( Details ) );
            }

            foreach ( var scopeFuture in ScopesBeforeTime )
            {
                DisposableStack.Push( scopeFuture( Logger ) );
            }

            // All properties go into a single scope as an IOrderedEnumerable sorted by key, which
            // is the exact type GetScopeProperties checks for.
            if ( InternalProperties.Any() )
            {
                DisposableStack.Push( Logger.BeginScope(
                    InternalProperties.OrderBy( pair => pair.Key ) ) );
            }

            // Timers are pushed last, so they pop first and log before the outer scopes close.
            foreach ( var scopeFuture in TimerScopes )
            {
                DisposableStack.Push( scopeFuture( Logger ) );
            }

            return this;
        }

        internal static string ToInternalName( string name )
        {
            return string.Concat( PropertyNamePrefix, name );
        }

        public ILogScopeBuilder WithObject( string name, object value )
        {
            // Stores JSON text rather than the object, and repeated names overwrite earlier
            // values.
            InternalProperties[ToInternalName( name )] = ToJson( value );

            return this;
        }

        private static string ToJson( object value )
        {
            try
            {
                return JsonSerializer.Serialize( value );
            }
            catch ( System.Exception e )
            {
                // When serialization throws, a JSON-like string naming the type, its ToString
                // value and the exception is stored instead, so WithObject does not throw from
                // serialization.
                return $"{{ \"FormattingTypeError\": \"{value?.GetType().FullName ?? "unknown type"}\", \"ValueToString\": \"{value}\", \"ExceptionType\": \"{e.GetType().FullName}\", \"Exception\":  \"{e.Message}\"}}";
            }
        }

        private static string ToJsonProperty( object value )
        {
            if ( value == null )
            {
                return "null";
            }

            try
            {
                return value.ToString()
                    ?? value.GetType().FullName
                    ?? value.GetType().Name;
            }
            catch ( System.Exception e )
            {
                return $"{{ \"FormattingTypeError\": \"{e.GetType().FullName}\", \"Message\": \"{e.Message}\"}}";
            }
        }

        public ILogScopeBuilder WithProperty( params ( string Name, object )[] properties )
        {
            foreach ( var (Name, obj) in properties )
            {
                // Values are stored as given, unlike WithObject; a repeated name keeps the last
                // value.
                InternalProperties[ToInternalName( Name )] = obj;
            }

            return this;
        }

        public ILogScopeBuilder WithProperty( IDictionary<string, object> properties )
        {
            foreach ( var pair in properties )
            {
                InternalProperties[ToInternalName( pair.Key )] = pair.Value;
            }

            return this;
        }

        public ILogScopeBuilder WithScopeMessage(
            string messageFormat, params object[] args )
        {
            // The format and args are captured now, and the scope opens only when Begin runs the
            // lambda.
            ScopesBeforeTime.Add(
                logger => logger.BeginScope( messageFormat, args ) );

            return this;
        }

        public ILogScopeBuilder WithState<TState>( TState state )
        {
            ScopesBeforeTime.Add(
                logger => logger.BeginScope( state ) );

            return this;
        }

        public ILogScopeBuilder WithTime(
            System.Predicate<long> condition = null,
            LogLevel logLevel = LogLevel.Information )
        {
            // Each timer reads the Stopwatch property when Begin runs. If it is unset, several
            // WithTime calls each get a separate clock; if it is set, they share one.
            TimerScopes.Add(
                logger => new ActionDisposable( Details, condition, logger, logLevel, Stopwatch ).StartOperation() );

            return this;
        }

        public void Dispose()
        {
            // Empties the stack in reverse of Begin's push order; null scopes returned by
            // BeginScope are skipped.
            while ( DisposableStack.Count > 0 )
            {
                DisposableStack.Pop()?.Dispose();
            }
        }
    }
}
