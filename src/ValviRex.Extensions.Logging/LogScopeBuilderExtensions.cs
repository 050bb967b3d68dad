/*
 * Entry points for the fluent scope builder. Scope wraps an ILogger in a new LogScopeBuilder, and
 * the With helpers add details, a fresh identifier or a timer at a fixed level. The Log-style
 * methods finish the chain: each calls Begin, writes exactly one entry through the builder's
 * logger while the scopes are open, then disposes the scopes on return, which also writes any
 * timer entries. Begin runs whether or not the entry's level is enabled, so scopes and timers open
 * and close even when the message itself is filtered out.
 */
using Microsoft.Extensions.Logging;

using System;

namespace ValviRex.Extensions.Logging
{
    public static class LogScopeBuilderExtensions
    {
        /// <summary>
        /// Details are stored under this name with the builder prefix, giving "__Details".
        /// </summary>
        private const string DetailsPropertyName = "Details";

        /// <summary>
        /// Recomputed on each read; GetScopeProperties uses it to find the details entry in the
        /// sorted property scope.
        /// </summary>
        internal static string InternalDetailsPropertyName => LogScopeBuilder.ToInternalName( LogScopeBuilderExtensions.DetailsPropertyName );

        /// <summary>
        /// Details given here open a plain string scope in Begin and also become the description on
        /// timer entries, whereas WithDetails adds a property instead.
        /// </summary>
        public static ILogScopeBuilder Scope(
          this ILogger log,
          string Details = null )
        {
            return new LogScopeBuilder( Details, log );
        }

        public static ILogScopeBuilder WithDetails( this ILogScopeBuilder builder, string Details )
        {
            // Null or empty details add nothing, so an earlier details property is not replaced.
            if ( string.IsNullOrEmpty( Details ) )
            {
                return builder;
            }

            // Goes through the tuple params overload, so the stored key is "__Details".
            builder.WithProperty(
                ( LogScopeBuilderExtensions.DetailsPropertyName, Details ) );

            return builder;
        }

        public static ILogScopeBuilder WithIdentifier( this ILogScopeBuilder builder, out Guid identifier )
        {
            // A new Guid on every call, handed back through out so the caller can correlate other
            // entries; it is stored under "__identifier".
            identifier = Guid.NewGuid();
            builder.WithProperty( ( nameof(identifier), identifier ) );

            return builder;
        }

        /// <summary>
        /// A null condition logs every duration, at Trace level.
        /// </summary>
        public static ILogScopeBuilder WithTimeTrace( this ILogScopeBuilder builder, Predicate<long> condition = null )
        {
            builder.WithTime( condition, LogLevel.Trace );

            return builder;
        }

        public static ILogScopeBuilder WithTimeDebug( this ILogScopeBuilder builder, Predicate<long> condition = null )
        {
            builder.WithTime( condition, LogLevel.Debug );

            return builder;
        }

        /// <summary>
        /// Same as WithTime with its defaults, since WithTime also uses Information.
        /// </summary>
        public static ILogScopeBuilder WithTimeInformation( this ILogScopeBuilder builder, Predicate<long> condition = null )
        {
            builder.WithTime( condition, LogLevel.Information );

            return builder;
        }

        /// <summary>
        /// The condition has no default here, but passing null still logs every duration because
        /// ActionDisposable substitutes one.
        /// </summary>
        public static ILogScopeBuilder WithTimeWarning( this ILogScopeBuilder builder, Predicate<long> condition )
        {
            builder.WithTime( condition, LogLevel.Warning );

            return builder;
        }

        /// <summary>
        /// As with WithTimeWarning, a null condition is accepted and logs every duration, here at
        /// Error.
        /// </summary>
        public static ILogScopeBuilder WithTimeError( this ILogScopeBuilder builder, Predicate<long> condition )
        {
            builder.WithTime( condition, LogLevel.Error );

            return builder;
        }

        public static void LogDebug( this ILogScopeBuilder builder,
            EventId eventId, Exception exception, string message, params object[] args )
        {
            // The using declaration keeps the scopes open until the method returns, after the
            // entry below is written.
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Debug, eventId, exception, message, args );
        }

        public static void LogDebug( this ILogScopeBuilder builder,
            EventId eventId, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            // With no exception argument, the logger receives a null exception.
            builder.Logger.Log( LogLevel.Debug, eventId, message, args );
        }

        public static void LogDebug( this ILogScopeBuilder builder,
            Exception exception, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Debug, exception, message, args );
        }

        /// <summary>
        /// Args bind to the message template's placeholders in order, through the logger's own Log
        /// extension.
        /// </summary>
        public static void LogDebug( this ILogScopeBuilder builder,
            string message,
            params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Debug, message, args );
        }

        public static void LogTrace( this ILogScopeBuilder builder,
            EventId eventId, Exception exception, string message, params object[] args )
        {
            // Same Begin, log, dispose sequence as the Debug overloads, with the level fixed to
            // Trace.
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Trace, eventId, exception, message, args );
        }

        public static void LogTrace( this ILogScopeBuilder builder,
            EventId eventId, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Trace, eventId, message, args );
        }

        public static void LogTrace( this ILogScopeBuilder builder,
            Exception exception, string message, params object[] args )
        {
            // The exception is attached to the entry rather than formatted into the message.
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Trace, exception, message, args );
        }

        public static void LogTrace( this ILogScopeBuilder builder,
            string message,
            params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Trace, message, args );
        }

        /// <summary>
        /// The Information overloads mirror the Trace and Debug ones, differing only in the level
        /// passed on.
        /// </summary>
        public static void LogInformation( this ILogScopeBuilder builder,
            EventId eventId, Exception exception, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Information, eventId, exception, message, args );
        }

        public static void LogInformation( this ILogScopeBuilder builder,
            EventId eventId, string message, params object[] args )
        {
            // Scopes open here include any timers, whose own entries may use a different level
            // from this one.
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Information, eventId, message, args );
        }

        public static void LogInformation( this ILogScopeBuilder builder,
            Exception exception, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Information, exception, message, args );
        }

        public static void LogInformation( this ILogScopeBuilder builder,
            string message,
            params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Information, message, args );
        }

        /// <summary>
        /// Warning overloads follow the same pattern; a timer added with WithTimeWarning logs at
        /// the same level when the scopes close.
        /// </summary>
        public static void LogWarning( this ILogScopeBuilder builder,
            EventId eventId, Exception exception, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Warning, eventId, exception, message, args );
        }

        public static void LogWarning( this ILogScopeBuilder builder,
            EventId eventId, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Warning, eventId, message, args );
        }

        public static void LogWarning( this ILogScopeBuilder builder,
            Exception exception, string message, params object[] args )
        {
            // Disposal runs even if Log throws, so the scopes are still closed.
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Warning, exception, message, args );
        }

        public static void LogWarning( this ILogScopeBuilder builder,
            string message,
            params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Warning, message, args );
        }

        /// <summary>
        /// Error overloads follow the same pattern with LogLevel.Error.
        /// </summary>
        public static void LogError( this ILogScopeBuilder builder,
            EventId eventId, Exception exception, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Error, eventId, exception, message, args );
        }

        public static void LogError( this ILogScopeBuilder builder,
            EventId eventId, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Error, eventId, message, args );
        }

        public static void LogError( this ILogScopeBuilder builder,
            Exception exception, string message, params object[] args )
        {
            // Because Begin pushes onto the builder's stack, reusing one builder for a second call
            // opens its scopes again.
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Error, exception, message, args );
        }

        public static void LogError( this ILogScopeBuilder builder,
            string message,
            params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Error, message, args );
        }

        /// <summary>
        /// Critical overloads follow the same pattern with LogLevel.Critical.
        /// </summary>
        public static void LogCritical( this ILogScopeBuilder builder,
            EventId eventId, Exception exception, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Critical, eventId, exception, message, args );
        }

        public static void LogCritical( this ILogScopeBuilder builder,
            EventId eventId, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Critical, eventId, message, args );
        }

        public static void LogCritical( this ILogScopeBuilder builder,
            Exception exception, string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Critical, exception, message, args );
        }

        public static void LogCritical( this ILogScopeBuilder builder,
            string message,
            params object[] args )
        {
            // Timers attached to the builder stop here too, so the logged duration covers only the
            // time between Begin and this return.
            using var operation =
                builder.Begin();

            builder.Logger.Log( LogLevel.Critical, message, args );
        }

        /// <summary>
        /// Level chosen by the caller rather than fixed, for the cases the named overloads do not
        /// cover.
        /// </summary>
        public static void Log( this ILogScopeBuilder builder,
            LogLevel logLevel,
            string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            // EventId 0 and a null exception give the same entry as the overload without them.
            builder.Logger.Log( logLevel, new EventId( 0 ), null, message, args );
        }

        public static void Log( this ILogScopeBuilder builder,
            LogLevel logLevel,
            EventId eventId,
            string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            builder.Logger.Log( logLevel, eventId, message, args );
        }

        public static void Log( this ILogScopeBuilder builder,
            LogLevel logLevel,
            Exception exception,
            string message, params object[] args )
        {
            using var operation =
                builder.Begin();

            // default gives EventId 0, the same as the overload that omits the event id.
            builder.Logger.Log( logLevel, default, exception, message, args );
        }
    }
}
