/*
 * Walks the provider's active scopes and pulls out two values. Label becomes the last plain string
 * scope. Details becomes the value of the prefixed details key from the last key/value scope of
 * the sorted shape that LogScopeBuilder.Begin opens. Both stay empty strings when no scope
 * matches.
 */
using Microsoft.Extensions.Logging;

using System.Collections.Generic;
using System.Linq;

namespace ValviRex.Extensions.Logging
{
    public static class IExternalScopeProviderExtensions
    {
        public static void GetScopeProperties<TState>(
            this IExternalScopeProvider scopeProvider,
            TState state,
            out string Details,
            out string Label )
        {
            Details = string.Empty;
            Label = string.Empty;

            // Lambdas cannot capture out parameters, so locals collect the results and are copied
            // back after the walk.
            var outerDetails = Details;
            var outerLabel = Label;

            scopeProvider.ForEachScope(
                (scope, _) =>
                {
                    if (scope is string text)
                    {
                        // Later scopes overwrite earlier ones, so the last match in visiting order
                        // wins.
                        outerLabel = text;
                    } else if (
                        scope is IOrderedEnumerable<KeyValuePair<string, object>> list
                        && list.FirstOrDefault(kvp => kvp.Key == LogScopeBuilderExtensions.InternalDetailsPropertyName)
                              .Value?.ToString() is { } detailText)
                    {
                        outerDetails = detailText;
                    }
                }, state );

            Details = outerDetails;
            Label = outerLabel;
        }
    }
}
