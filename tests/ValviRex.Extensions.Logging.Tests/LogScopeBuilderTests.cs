/*
 * Tests the fluent scope builder against a fake logger provider wired to a real external scope
 * provider, so each captured record carries the scopes open when it was written. Each test builds
 * scopes through Scope(...). It then logs either through a one-off Log call, which opens the
 * scopes around a single entry, or through Begin held by a using block. It checks the captured
 * records' levels, messages and scopes, and the count of scopes still open.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using ValviRex.Extensions.Logging;

using Xunit;

namespace ValviRex.Extensions.Logging.Tests
{
    public class LogScopeBuilderTests
    {
        private readonly FakeLoggerProvider _provider = new FakeLoggerProvider();
        private readonly LoggerExternalScopeProvider _scopes = new LoggerExternalScopeProvider();
        private readonly FakeLogger _logger;

        public LogScopeBuilderTests()
        {
            // Sharing _scopes with the provider lets OpenScopes and GetScopeProperties see the
            // same scopes that the records capture.
            _provider.SetScopeProvider( _scopes );
            _logger = (FakeLogger)_provider.CreateLogger( "Test" );
        }

        /// <summary>
        /// Takes a snapshot on each read, so counts reflect every record logged so far.
        /// </summary>
        private IReadOnlyList<FakeLogRecord> Records => _provider.Collector.GetSnapshot();

        private int OpenScopes()
        {
            var count = 0;
            // ForEachScope calls the callback once per open scope, so the count is zero once every
            // scope a test built has been disposed.
            _scopes.ForEachScope( ( _, _ ) => count++, (object)null );
            return count;
        }

        private static List<KeyValuePair<string, object>> Properties( FakeLogRecord record )
        {
            // Expects exactly one scope that is a key/value list. Single throws if the properties
            // were split over several scopes or none was added.
            return record.Scopes.OfType<IEnumerable<KeyValuePair<string, object>>>().Single().ToList();
        }

        [Fact]
        public void LogsOneEntryInsideTheScope()
        {
            var error = new InvalidOperationException( "boom" );

            // Each one-off Log call opens the Import scope, writes its entry inside it and closes
            // it again. Each record therefore sees only the label scope, and no scope stays open
            // afterwards.
            _logger.Scope( "Import" ).LogWarning( "Imported {Count} rows", 3 );
            _logger.Scope( "Import" ).LogError( new EventId( 5 ), error, "Failed {Name}", "orders" );

            Assert.Equal( 2, Records.Count );
            Assert.Equal( LogLevel.Warning, Records[0].Level );
            Assert.Equal( "Imported 3 rows", Records[0].Message );
            Assert.Equal( new object[] { "Import" }, Records[0].Scopes );
            Assert.Equal( LogLevel.Error, Records[1].Level );
            Assert.Equal( 5, Records[1].Id.Id );
            Assert.Same( error, Records[1].Exception );
            Assert.Equal( "Failed orders", Records[1].Message );
            Assert.Equal( new object[] { "Import" }, Records[1].Scopes );
            Assert.Equal( 0, OpenScopes() );
        }

        [Fact]
        public void GathersPropertiesInOneOrderedScope()
        {
            _logger.Scope( "Import" )
                .WithProperty( ( "customer", "ACME" ) )
                .WithProperty( new Dictionary<string, object> { ["region"] = "EU" } )
                .WithObject( "order", new { Id = 5 } )
                .WithIdentifier( out var id )
                .WithDetails( "orders.csv" )
                .LogInformation( "Imported" );

            var properties = Properties( Records.Single() );
            var keys = properties.Select( pair => pair.Key ).ToList();
            // Keys come back sorted with two leading underscores, whatever the call order.
            // WithDetails stores its value under a capitalized key, while the others keep their
            // given names.
            Assert.Equal( new[] { "__customer", "__Details", "__identifier", "__order", "__region" }.OrderBy( key => key ), keys );
            Assert.Equal( "ACME", properties.Single( pair => pair.Key == "__customer" ).Value );
            Assert.Equal( "EU", properties.Single( pair => pair.Key == "__region" ).Value );
            // WithObject stores the object as serialized JSON text, not the object itself.
            Assert.Equal( "{\"Id\":5}", properties.Single( pair => pair.Key == "__order" ).Value );
            Assert.Equal( id, properties.Single( pair => pair.Key == "__identifier" ).Value );
            Assert.Equal( "orders.csv", properties.Single( pair => pair.Key == "__Details" ).Value );
        }

        [Fact]
        public void OpensScopeMessageAndState()
        {
            var state = new object();

            _logger.Scope().WithScopeMessage( "Batch {N}", 7 ).WithState( state ).LogInformation( "inside" );

            var scopes = Records.Single().Scopes;
            // The formatted scope message and the state become two separate scopes, in the order
            // they were added.
            Assert.Equal( 2, scopes.Count );
            Assert.Equal( "Batch 7", scopes[0].ToString() );
            Assert.Same( state, scopes[1] );
        }

        [Fact]
        public void LogsDurationWhenTheScopeEnds()
        {
            _logger.Scope( "Import" ).WithTimeDebug().LogInformation( "inside" );
            _logger.Scope().WithTimeDebug().LogInformation( "inside" );

            // Each call writes two records: the entry, then a Debug duration record when the scope
            // ends. With a label the duration message is prefixed "Import, ", and without one it
            // holds only the duration.
            Assert.Equal( 4, Records.Count );
            Assert.Equal( LogLevel.Debug, Records[1].Level );
            Assert.Matches( new Regex( @"^Import, Duration: \d+ms$" ), Records[1].Message );
            Assert.Equal( LogLevel.Debug, Records[3].Level );
            Assert.Matches( new Regex( @"^Duration: \d+ms$" ), Records[3].Message );
        }

        [Fact]
        public void BeginHoldsTheScopesOpen()
        {
            using ( _logger.Scope( "Export" ).WithProperty( ( "target", "archive" ) ).WithTimeInformation().Begin() )
            {
                _logger.LogInformation( "inside" );

                // No duration record exists while the block is open. The label scope comes first,
                // and the property scope holds the single target value.
                Assert.Single( Records );
                Assert.Equal( "Export", Records[0].Scopes[0] );
                Assert.Equal( "archive", Properties( Records[0] ).Single().Value );
            }

            // Disposing the handle writes the duration record and closes every scope it opened.
            Assert.Equal( 2, Records.Count );
            Assert.StartsWith( "Export, Duration: ", Records[1].Message );
            Assert.Equal( 0, OpenScopes() );
        }

        [Fact]
        public void ReadsLabelAndDetailsBack()
        {
            // Read before any scope is open, both out values are empty strings rather than null.
            _scopes.GetScopeProperties( 0, out var noDetails, out var noLabel );

            using ( _logger.Scope( "Import" ).WithDetails( "orders.csv" ).Begin() )
            {
                _scopes.GetScopeProperties( 0, out var details, out var label );

                Assert.Equal( "orders.csv", details );
                Assert.Equal( "Import", label );
            }

            Assert.Equal( string.Empty, noDetails );
            Assert.Equal( string.Empty, noLabel );
        }

        [Fact]
        public void PropertyRules()
        {
            // An empty details value adds no property scope, leaving only the label. A Type cannot
            // be serialized, so WithObject stores fallback JSON text naming the formatting error
            // and the runtime type.
            _logger.Scope( "Import" ).WithDetails( "" ).LogInformation( "no details" );
            _logger.Scope().WithObject( "type", typeof( string ) ).LogInformation( "unserializable" );

            Assert.Equal( new object[] { "Import" }, Records[0].Scopes );
            var fallback = (string)Properties( Records[1] ).Single().Value;
            Assert.Contains( "\"FormattingTypeError\": \"System.RuntimeType\"", fallback );
        }

        [Fact]
        public void TimingRules()
        {
            // Neither case writes a duration record. A condition returning false suppresses it,
            // and so does disabling Debug through ControlLevel before a WithTimeDebug scope, so
            // only the two entries remain.
            _logger.Scope( "Fast" ).WithTimeInformation( _ => false ).LogInformation( "condition false" );
            _logger.ControlLevel( LogLevel.Debug, false );
            _logger.Scope( "Hidden" ).WithTimeDebug().LogInformation( "debug disabled" );

            Assert.Equal( new[] { "condition false", "debug disabled" }, Records.Select( record => record.Message ) );
        }
    }
}
