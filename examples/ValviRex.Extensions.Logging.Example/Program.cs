/*
 * Builds a console logger that writes JSON with scopes included and logs at Debug and above, then
 * logs one entry inside a one-off Import scope and one entry inside an Export scope held open by a
 * using block.
 */
using Microsoft.Extensions.Logging;

using ValviRex.Extensions.Logging;

using var factory = LoggerFactory.Create( builder => builder
    .SetMinimumLevel( LogLevel.Debug )
    .AddJsonConsole( options => options.IncludeScopes = true ) );

var logger = factory.CreateLogger( "Example" );

logger.Scope( "Import" ).WithDetails( "orders.csv" ).WithIdentifier( out var id ).WithTimeDebug().LogInformation( "Imported {Count} rows", 3 );

using ( logger.Scope( "Export" ).WithProperty( ( "target", "archive" ) ).WithTimeInformation().Begin() )
{
    logger.LogInformation( "Exported {Count} rows", 2 );
}
