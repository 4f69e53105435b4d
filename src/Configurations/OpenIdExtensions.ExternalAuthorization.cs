/*
 * Reads the result of the OpenIddict client authentication scheme for the current request and
 * unpacks it into the authenticated external principal, the tokens stored in its ticket, the
 * "callback.state" value and the list of "callback.scope" entries.
 */
using System.Collections.Immutable;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using OpenIddict.Abstractions;
using OpenIddict.Client.AspNetCore;
using OpenIddict.Server.AspNetCore;

namespace Dalrazo.OpenId.Configurations
{
    public static partial class OpenIdExtensions
    {

        async public static ValueTask<(ClaimsPrincipal, IEnumerable<AuthenticationToken>, string?, ImmutableArray<string>)> RetrieveExternalAuthorizationAsync(HttpContext context)
        {
            // Runs the client scheme's authentication handler and throws if it returns no result.
            var result = await context.AuthenticateAsync(OpenIddictClientAspNetCoreDefaults.AuthenticationScheme) ??
                throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");

            // Throws unless the principal carries an authenticated identity, so the principal
            // returned below has passed this check.
            var principal = result.Principal switch
            {
                { Identity.IsAuthenticated: true } authenticated => authenticated,
                _ => throw new InvalidOperationException("The external authorization data cannot be used for authentication.")
            };

            // Falls back to an empty sequence when the ticket or its properties are missing.
            var tokens = result.Ticket?.Properties?.GetTokens() ?? Enumerable.Empty<AuthenticationToken>();

            // Scope is split on spaces and blank entries are dropped, so "openid  profile" yields
            // ["openid", "profile"], while a missing or blank value yields an empty array.
            return (
                result.Principal,
                tokens,
                result.Ticket?.Properties?.GetString("callback.state"),
                result.Ticket?.Properties?.GetString("callback.scope") switch
                {
                    string scope when !string.IsNullOrWhiteSpace(scope) => scope.Split(' ', StringSplitOptions.None)
                                                                .Where(static item => !string.IsNullOrWhiteSpace(item))
                                                                .ToImmutableArray(),
                    _ => ImmutableArray<string>.Empty
                }
            );
        }

        public delegate object PathDelegate(string location);
    }
}
