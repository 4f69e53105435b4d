/*
 * Implements two OpenID endpoint handlers: one answers an authorization-code request from a
 * signed-in user, and the other processes a back-channel logout sent by an external identity
 * provider. ClientAuthorize validates the OpenIddict request and resolves the client application
 * and the user's subject. It loads the user's valid permanent authorizations for that client, then
 * uses the application's consent type to choose one outcome: sign in, forbid with
 * consent_required, or return consent details. BackChannelLogout validates the logout_token
 * against the named provider registration's issuer and keys, and checks its sub/sid, events and
 * nonce claims. It then maps the provider subject to a local user and passes each matching valid
 * session to OIDCLogoutAsync.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using AutoMapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Routing.Parameters;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.OData.ModelBuilder;
using Microsoft.OData.UriParser;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Client;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using Quartz;
using Dalrazo.OpenId.Abstractions;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Abstractions.Primitives;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.IdentityModel.Tokens;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static OpenIddict.Server.AspNetCore.OpenIddictServerAspNetCoreConstants;
using static Microsoft.AspNetCore.OpenIddictServerAspNetCoreHelpers;
using Dalrazo.OpenId.Abstractions.Builders;
using Dalrazo.OpenId.Abstractions.Ressources;
using Swashbuckle.AspNetCore.Annotations;
using NameValuePair = Dalrazo.OpenId.Abstractions.Primitives.NameValuePair;
using Dalrazo.Core.OData;
using Microsoft.Net.Http.Headers;
using Dalrazo.OpenId.Abstractions.Helpers;
using Dalrazo.Core.AutoMapper;
using Microsoft.OData.Edm;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.OpenId.Configurations
{
    public static partial class OpenIdExtensions
    {
        /// <summary>
        /// Requires an authenticated user; TUser only selects which UserManager is resolved.
        /// Request values are read from the OpenIddict request on the context, while the
        /// authorization_id form field is consulted directly when deciding refresh-token
        /// eligibility under explicit consent.
        /// </summary>
        [Authorize]
        [SwaggerOperation("Autorización de aplicación", "Autoriza el acceso a la aplicación cliente a los datos del usuario")]
        internal static async Task<
            Results<
                Ok<RedirectionResponse>,
                JsonHttpResult<ConsentRequiredError>,
                SignInHttpResult,
                ForbidHttpResult,
                ProblemHttpResult>> ClientAuthorize<TUser>(
             [FromForm(Name = "client_id")] string? clientid,
             [FromForm(Name = "response_type")] string? responsetype,
             [FromForm(Name = "state")] string? state,
             [FromForm(Name = "scope")] string? scopes,
             [FromForm(Name = "redirect_uri")] string? redirecturi,
             [FromForm(Name = "code_challenge")] string? codechallenge,
             [FromForm(Name = "code_challenge_method")] string? codechallengemethod,
             [FromForm(Name = "response_mode")] string? responsemode,
             [FromForm(Name = "nonce")] string? nonce,
             [FromForm(Name = "prompt")] string? prompt,
             [FromForm] string? authorization_id,
             HttpContext context,
             [FromServices] IOpenIdScopeManager scopeManager,
             [FromServices] IOpenIdAuthorizationManager authorizationManager,
             [FromServices] IOpenIdApplicationManager applicationManager,
             [FromServices] IServiceProvider services,
             CancellationToken token) where TUser : class
        {
            // Retrieve the OpenIddict request from the HTTP context.
            OpenIddictRequest? request = context.GetOpenIddictServerRequest();
            // Null when the OpenIddict server pipeline did not recognise this call as an OpenID
            // Connect request.
            if (request is null)
            {
                return TypedResults.Problem(
                                         title: "The OpenID Connect request cannot be retrieved.",
                                         statusCode: StatusCodes.Status400BadRequest);
            }

            // Only the plain authorization code flow (response_type=code) gets past this point;
            // other response types end with a 400.
            if (!request.IsAuthorizationCodeFlow())
            {
                return TypedResults.Problem(
                                         title: "Invalid grant_type.",
                                         statusCode: StatusCodes.Status400BadRequest);
            }

            if (request.ClientId is null)
            {
                return TypedResults.Problem(
                                         title: "The client_id parameter cannot be found.",
                                         statusCode: StatusCodes.Status400BadRequest);
            }

            // Retrieve the calling client application.
            object? application = await applicationManager.FindByClientIdAsync(request.ClientId, token);
            // A client_id that matches no registered application is rejected before any user data
            // is touched.
            if (application is null)
            {
                return TypedResults.Problem(
                                         title: "Invalid client_id.",
                                         statusCode: StatusCodes.Status400BadRequest);
            }

            // Retrieve the subject of the request
            var subject = context.User.FindFirstValue(Claims.Subject);
            // The subject comes from the signed-in user's principal, and it becomes the sub claim
            // of the issued identity.
            if (subject is null)
            {
                return TypedResults.Problem(
                                         title: "Invalid subject.",
                                         statusCode: StatusCodes.Status400BadRequest);
            }

            // Authorizations are filtered by the application's stored id rather than by its
            // client_id, so this id must be known first.
            string? applicationId = await applicationManager.GetIdAsync(application, token);
            if (applicationId is null)
            {
                return TypedResults.Problem(
                                         title: "Could not found client's application id.",
                                         statusCode: StatusCodes.Status400BadRequest);
            }

            // Retrieve the permanent authorizations associated with the user and the calling client application.
            var authorizations = new List<object>();
            // Only valid, permanent authorizations for this subject and client are considered,
            // with the requested scopes passed as a filter.
            await foreach (var authorization in authorizationManager.FindAsync(
                subject: subject,
                client: applicationId,
                status: Statuses.Valid,
                type: AuthorizationTypes.Permanent,
                scopes: request.GetScopes(),
                cancellationToken: token))
            {
                // Collected into a list because it is checked with Any() several times and
                // searched again for authorization_id.
                authorizations.Add(authorization);
            }

            string? consenType = await applicationManager.GetConsentTypeAsync(application, token);
            // Cases are tried in order, and the first match wins. External with no authorization
            // is forbidden, Implicit or External otherwise signs in, and Explicit with an
            // authorization and no prompt=consent signs in. Explicit or Systematic with
            // prompt=none is forbidden, and everything else, including an unknown or null consent
            // type, falls to the consent-details response.
            switch (consenType)
            {
                // If the consent is external (e.g when authorizations are granted by a sysadmin),
                // immediately return an error if no authorization can be found in the database.
                case ConsentTypes.External when !authorizations.Any():
                    {
                        // OpenIddict reads these properties to build the error and
                        // error_description returned to the client.
                        var properties = new AuthenticationProperties(new Dictionary<string, string>
                        {
                            [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.ConsentRequired,
                            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The logged in user is not allowed to access this client application."
                        });

                        // Forbidding under the OpenIddict server scheme makes it answer the client
                        // with an OAuth error instead of an HTTP 403 page.
                        return TypedResults.Forbid(properties, new[] { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme });
                    }

                // Both labels share one block; External only reaches it when at least one
                // authorization exists, because the earlier case catches the empty list.
                case ConsentTypes.Implicit or ConsentTypes.External:
                case ConsentTypes.Explicit when authorizations.Any() && !request.HasPromptValue(PromptValues.Consent):
                    {
                        // Resolved at runtime because the user type is the generic parameter and
                        // cannot be injected as a typed argument.
                        var userManager = services.GetRequiredService<UserManager<TUser>>();
                        // Looks the user up from the authenticated principal; a null result means
                        // the cookie identity no longer matches a stored user.
                        var user =  await userManager.GetUserAsync(context.User);
                        if (user == null)
                            return TypedResults.Problem(
                                         title: "Invalid user.",
                                         statusCode: StatusCodes.Status400BadRequest);

                        // Create the claims-based identity that will be used by OpenIddict to generate tokens.
                        var identity = new ClaimsIdentity(
                            authenticationType: TokenValidationParameters.DefaultAuthenticationType,
                            nameType: Claims.Name,
                            roleType: Claims.Role);

                        // Add the claims that will be persisted in the tokens.
                        identity.SetClaim(Claims.Subject, subject).SetClaim("sid", context.User.GetClaim("sid"));

                        // Implicit and External consent always allow a refresh token, and only
                        // Explicit consent needs the authorization_id check below.
                        var allowRefreshToken = consenType != ConsentTypes.Explicit;


                        // With explicit consent, refresh tokens are only allowed when the given
                        // authorization is one of the permanent authorizations found above.
                        if (!allowRefreshToken )
                        {
                            // For example, an Explicit client posting an authorization_id equal to
                            // the id of one of the found authorizations keeps refresh tokens; an
                            // absent or unmatched id leaves allowRefreshToken false.
                            if (authorization_id is not null)
                            {
                                foreach (var auth in authorizations)
                                    if (await authorizationManager.GetIdAsync(auth) == authorization_id)
                                    {
                                        allowRefreshToken = true;
                                        break;
                                    }
                            }
                        }

                        // Removing offline_access is what withholds the refresh token. For
                        // example, requested scopes openid, profile, offline_access become openid,
                        // profile when refresh is not allowed.
                        var scopesRequested = allowRefreshToken 
                            ? request.GetScopes() 
                            : request.GetScopes().Where(ss => ss != Scopes.OfflineAccess).ToImmutableArray();

                        // The scopes set on the identity decide which tokens and claims OpenIddict
                        // issues for this sign-in.
                        identity.SetScopes(scopesRequested);

                        // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                        return TypedResults.SignIn(new ClaimsPrincipal(identity), authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                    }

                // prompt=none forbids showing any UI, so a consent screen cannot be offered and
                // consent_required is returned instead.
                case ConsentTypes.Explicit when request.HasPromptValue(PromptValues.None):
                case ConsentTypes.Systematic when request.HasPromptValue(PromptValues.None):
                    {
                        return TypedResults.Forbid(
                            new AuthenticationProperties(new Dictionary<string, string>
                            {
                                [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.ConsentRequired,
                                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "Interactive user consent is required."
                            }),
                            new[] { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme });
                    }

                // Reached when interactive consent is needed; the 400 JSON response carries what a
                // consent screen shows. The display name falls back from the localized name to the
                // plain name to the client id.
                default:
                    {
                        var displayName = await applicationManager.GetLocalizedDisplayNameAsync(application, token);
                        displayName ??= await applicationManager.GetDisplayNameAsync(application, token) ?? request.ClientId;

                        var settings = await applicationManager.GetSettingsAsync(application, token);

                        // The image setting is optional; when it is absent, image keeps its
                        // default value.
                        settings.TryGetValue("image", out var image);

                        return TypedResults.Json(new ConsentRequiredError(displayName, image, request.GetScopes().ToArray()), statusCode: StatusCodes.Status400BadRequest);
                    }
            }
        }

        /// <summary>
        /// provider is matched against a client registration's ProviderName, and logout_token is
        /// the JWT posted by that provider.
        /// </summary>
        [SwaggerOperation("Fin de sessiones de proveedor", "Cierra las sessiones asociadas a la sesión del proveedor de identidad y propaga el cierre de sesión a las aplicaciones cliente")]
        internal static async Task<Results<
            NoContent,
            ProblemHttpResult>> BackChannelLogout<TUser>(
       string provider,
       [FromForm(Name = "logout_token")] string logoutToken,
       HttpContext context,
       [FromServices] IServiceProvider services,
       [FromServices] IOptions<OpenIddictClientOptions> openIddictClientOptions,
       [FromServices] IOptions<OpenIddictServerOptions> openIddictServerOptions,
       [FromServices] IOpenIdApplicationManager applicationManager,
       [FromServices] IOpenIdSessionManager sessionManager,
       [FromServices] IOpenIdTokenManager tokenManager,
       [FromServices] IOpenIddictServerDispatcher dispatcher,
       [FromServices] ILogger<IEndpointRouteBuilder> logger,
       CancellationToken token) where TUser : class
        {

            // Uses the first registration whose ProviderName equals the route value, compared
            // case-sensitively with ==.
            OpenIddictClientRegistration? registration = openIddictClientOptions.Value.Registrations.FirstOrDefault(r => r.ProviderName == provider);

            if (registration == null)
                return TypedResults.Problem(
                                                 title: "Invalid provider",
                                                 statusCode: StatusCodes.Status400BadRequest);

            // Prefers a statically configured provider configuration, otherwise fetches it through
            // the configuration manager; when neither yields one, the request is rejected.
            OpenIddictConfiguration? configuration = registration!.Configuration ?? 
                (registration.ConfigurationManager is null ? null : await registration.ConfigurationManager.GetConfigurationAsync(token));

            if (configuration == null)
                return TypedResults.Problem(
                                                title: "Invalid provider",
                                                statusCode: StatusCodes.Status400BadRequest);

            // Cloned so that the issuer, key and type changes below apply only to this request and
            // do not alter the shared registration parameters.
            var validationParameters = registration.TokenValidationParameters.Clone();

            // When the registration sets no issuers, they are derived from the provider's issuer.
            // An issuer whose path is "/" with no query or fragment accepts both its absolute URI
            // and that URI without the final slash. One with an empty path also accepts the URI
            // with a slash appended, and any other issuer is accepted only as written.
            validationParameters.ValidIssuers = validationParameters.ValidIssuers ??
                configuration.Issuer switch
                {
                    null => null,
                    { AbsolutePath: "/", Query.Length: 0, Fragment.Length: 0 } issuer => [issuer.AbsoluteUri, issuer.AbsoluteUri[..^1]],
                    { AbsolutePath.Length: 0, Query.Length: 0, Fragment.Length: 0 } issuer => [issuer.AbsoluteUri, issuer.AbsoluteUri + "/"],

                    issuer => [issuer.AbsoluteUri]
                };

            // Issuer checking is turned on only if a list of valid issuers exists after the step
            // above.
            validationParameters.ValidateIssuer = validationParameters.ValidIssuers is not null;
            // Keys configured on the registration are kept, and the provider's published signing
            // keys are added to them.
            validationParameters.IssuerSigningKeys = validationParameters.IssuerSigningKeys?.Concat(configuration.SigningKeys) ?? configuration.SigningKeys;
            // A token whose typ header is anything other than JWT fails validation.
            validationParameters.ValidTypes = ["JWT"];

            // Checks the signature, issuer, type and the other rules in validationParameters;
            // failures are reported through IsValid rather than thrown.
            var principal = await openIddictClientOptions.Value.JsonWebTokenHandler!.ValidateTokenAsync(logoutToken, validationParameters);

            if (!principal.IsValid)
            {
                return TypedResults.Problem(
                                                title: "Invalid logout_token",
                                                statusCode: StatusCodes.Status400BadRequest);
            }

            var backChannelPrincipal = new ClaimsPrincipal(principal.ClaimsIdentity);

            var subject = backChannelPrincipal.FindFirstValue(OpenIddictConstants.Claims.Subject);
            var providerSessionId = backChannelPrincipal.FindFirstValue(OpenIddictConstants.Claims.Session);
            // A logout token must identify the session, the user or both; with neither, there is
            // nothing to match against.
            if (subject is null && providerSessionId is null)
                return TypedResults.Problem(
                                                title: "sub claim, sid claim or both is required.",
                                                statusCode: StatusCodes.Status400BadRequest);

            var eventsJson = backChannelPrincipal.FindFirstValue("events");
            if (eventsJson is null)
                return TypedResults.Problem(
                                                title: "Invalid events claim.",
                                                statusCode: StatusCodes.Status400BadRequest);

            // Only the presence of the back-channel logout event key is checked; its value is not
            // inspected.
            var events = JsonSerializer.Deserialize<Dictionary<string, object>>(eventsJson);
            if (events is null || !events.ContainsKey(
              "http://schemas.openid.net/event/backchannel-logout"))
            {
                return TypedResults.Problem(
                                               title: "Invalid events claim.",
                                               statusCode: StatusCodes.Status400BadRequest);
            }

            // Note: the nonce is not included for security reasons.
            var nonce = backChannelPrincipal.FindFirstValue(OpenIddictConstants.Claims.Nonce);
            if (nonce is not null)
                return TypedResults.Problem(
                                               title: "nonce claim is not allowed.",
                                               statusCode: StatusCodes.Status400BadRequest);

            // The provider's subject is mapped to a local user through the external login
            // registered under the provider name; an unknown subject leaves userSubject null.
            var userManager = services.GetRequiredService<UserManager<TUser>>();
            string? userSubject = null;
            if (subject is not null)
            {
                var user = await userManager.FindByLoginAsync(provider, subject);
                if (user is not null)
                    userSubject = await userManager.GetUserIdAsync(user);
            }

            // When neither a local user nor a provider session id is available, there is nothing
            // to end, but the provider still receives 204.
            if (userSubject is null && providerSessionId is null)
                return TypedResults.NoContent();

            // Sessions are matched on the local user id and/or the provider session id, with
            // userSubject possibly null when only sid was sent. Each valid session is passed to
            // OIDCLogoutAsync together with the managers, dispatcher and server options it uses.
            await foreach (var session in sessionManager.FindAsync(userSubject, Statuses.Valid, provider, providerSessionId, cancellationToken: token))
            {
                await OIDCLogoutAsync(context, session, tokenManager!, sessionManager!, applicationManager!, dispatcher!, openIddictServerOptions.Value, logger);
            }

            // Answers 204 whether or not any session matched, so the provider gets the same reply
            // either way.
            return TypedResults.NoContent();


        }
    }
}
