/*
 * Registers three OpenID endpoints: logout, the callback that finishes a login through an external
 * identity provider, and userinfo. It also holds a helper that builds a signed back-channel logout
 * token. Logout reads the caller's sid claim, loads that stored session and runs the OIDC logout
 * step. When the session's provider is one the options list as owned, it returns the provider's
 * end-session URL for the caller to follow. The callback finds or creates the local user, links
 * the external login, opens a new session and sends a built sign-in through the OpenIddict server
 * dispatcher to produce tokens. Userinfo builds a claim dictionary from the options, the granted
 * scopes and the registered handlers.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Client;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using Dalrazo.OpenId.Abstractions;
using Dalrazo.OpenId.Abstractions.Handlers;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Abstractions.Models;
using Dalrazo.OpenId.Abstractions.Primitives;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.Configurations;

public static partial class OpenIdExtensions
{
    /// <summary>
    /// Cierra la sesión del usuario y propaga el cierre de sesión a las aplicaciones cliente
    /// </summary>
    /// <param name="logout"></param>
    /// <param name="options"></param>
    internal static void MapLogoutEndpoint(IEndpointRouteBuilder logout, OpenIdEndpointOptions options)
    {
        // The empty pattern answers at whatever prefix the passed builder carries. The endpoint
        // returns 200 with a redirect URL when the provider offers an end-session endpoint, 204
        // when nothing more is needed, and a problem result on errors.
        logout.MapGet("", [Authorize][SwaggerOperation("Fin de sessión", "Cierra la sessión del usuario y propaga el cierre de sesión a las aplicaciones cliente")] async Task<Results<Ok<RedirectionResponse>,
                                                                                                                                            NoContent,
                                                                                                                                                    ProblemHttpResult>>
            (HttpContext context,
            [FromServices] IOpenIdTokenManager tokenManager,
            [FromServices] IOpenIdSessionManager sessionManager,
            [FromServices] IOpenIdApplicationManager applicationManager,
            [FromServices] IOpenIddictServerDispatcher dispatcher,
            [FromServices] IOptions<OpenIddictClientOptions> openIddictClientOptions,
            [FromServices] IOptions<OpenIddictServerOptions> openIddictServerOptions,
            [FromServices] ILogger<IEndpointRouteBuilder> logger,
            CancellationToken token) =>
        {
            // The stored session is found through the sid claim of the authenticated caller, so a
            // token without that claim cannot be logged out and gets a 400.
            var sessionId = context.User.FindFirstValue(Claims.SessionId);
            if (sessionId == null)
            {
                return TypedResults.Problem("The session identifier is missing.", statusCode: StatusCodes.Status400BadRequest);
            }

            var session = await sessionManager.FindByIdAsync(sessionId, token);
            // An unknown session counts as already closed and answers 204 instead of an error, so
            // a repeated logout call still succeeds.
            if (session == null)
            {
                return TypedResults.NoContent();
            }

            // The provider name is read before the logout step runs, so it is at hand for the
            // external redirect check that follows it.
            var providerName = await sessionManager.GetProviderNameAsync(session, token);


            try
            {
                // Any exception from the logout step is logged and returned as a 400 carrying the
                // exception message, and the external provider check is then skipped.
                await OIDCLogoutAsync(context, session, tokenManager, sessionManager, applicationManager, dispatcher, openIddictServerOptions.Value, logger);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An error occurred while processing the logout request.");
                return TypedResults.Problem(ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }

            // Validación para Logout Externo del Provider que está asignado a la Session
            if (providerName is not null && options.OwnedProviderNames.Contains(providerName))
            {
                // Only providers named in OwnedProviderNames reach this point; any other provider
                // falls through to 204. The registration is matched by exact provider name. The
                // metadata comes from its static Configuration, else it is fetched through its
                // ConfigurationManager. A missing registration or missing metadata gives a 400.
                var registration = openIddictClientOptions.Value.Registrations.FirstOrDefault(r => r.ProviderName == providerName);
                var configuration = registration?.Configuration ?? (registration?.ConfigurationManager is not null
                                                                        ? await registration.ConfigurationManager.GetConfigurationAsync(token)
                                                                        : null);
                if (configuration is null)
                {
                    return TypedResults.Problem("Invalid provider", statusCode: StatusCodes.Status400BadRequest);
                }

                if (configuration.EndSessionEndpoint is not null)
                {
                    // The end-session URL is sent in the response body, not as an HTTP redirect,
                    // so the client has to navigate to it itself.
                    return TypedResults.Ok(new RedirectionResponse(configuration.EndSessionEndpoint.AbsoluteUri));
                }
            }

            return TypedResults.NoContent();
        }).RequireAuthorization();
    }

    /// <summary>
    /// Completa el login mediante un proveedor de identidad externo, en caso de no existir el usuario lo registra
    /// </summary>
    /// <param name="routes"></param>
    /// <param name="options"></param>
    internal static void MapProviderLoginCallbackEndpoint<TUser>(IEndpointRouteBuilder routes, OpenIdEndpointOptions options) where TUser : class
    {
        // The caller must already be authenticated, because the client_id claim of its current
        // principal chooses the application that receives the tokens.
        routes.MapGet("connect/callback/login/{provider}", [Authorize][SwaggerOperation("Callback de login mediante proveedor",
            "Completa el proceso de login mediante un proveedor de identidad y genera tokens y nueva sesión")] async
            Task<Results<Ok<OpenIdResponse>,
                            ProblemHttpResult>>
            (string provider,
            [FromForm(Name = "code")] string? authorizationCode,
            [FromForm(Name = "iss")] string? issuer,
            [FromForm(Name = "state")] string? state,
            HttpContext context,
            [FromServices] IServiceProvider services,
            [FromServices] IOptions<OpenIddictClientOptions> openIddictClientOptions,
            [FromServices] IOptions<OpenIddictServerOptions> openIddictServerOptions,
            [FromServices] IOpenIdSessionManager sessionManager,
            [FromServices] IOpenIdApplicationManager applicationManager,
            [FromServices] IOpenIddictServerDispatcher dispatcher,
            [FromServices] IEnumerable<ISignInEventHandler<TUser>> signInHandlers,
            [FromServices] IEnumerable<IUserCreatedEventHandler<TUser>> userCreatedHandlers,
            [FromServices] ILogger<IEndpointRouteBuilder> logger,
            System.Threading.CancellationToken token) =>
        {
            // The provider segment must match a registered OpenIddict client by exact name,
            // otherwise a 400 is returned before the external result is processed.
            var registration = openIddictClientOptions.Value.Registrations.FirstOrDefault(r => r.ProviderName == provider);
            if (registration is null)
                return TypedResults.Problem("Invalid provider", statusCode: StatusCodes.Status400BadRequest);

            // The helper's result supplies the external principal, the granted scopes and the
            // state. Below, the principal gives the provider key, email and name, the scopes go
            // into the new principal, and the state is copied into the token response.
            var result = await HandleOpenIdLoginCallbackAsync(context);

            // Obetiene la Clave del Proveedor Externo
            var providerKey = result.principal.FindFirstValue(Claims.Subject);
            // The provider key is the external subject, and together with the provider name it
            // identifies the external login in the user store.
            if (providerKey is null)
            {
                return TypedResults.Problem("The external provider key cannot be found.", statusCode: StatusCodes.Status400BadRequest);
            }

            // UserManager is resolved from the service provider at request time because it is
            // generic over TUser.
            var userManager = services.GetRequiredService<UserManager<TUser>>();
            var user = await userManager.FindByLoginAsync(provider, providerKey);
            if (user is null)
            {
                var email = result.principal.FindFirstValue(Claims.Email);
                // A user is matched by email only when email_verified parses as true. For example
                // "true" and "True" parse, but "1" fails bool.TryParse and counts as unverified,
                // so that user is created rather than matched.
                var emailVerified = bool.TryParse(result.principal.FindFirstValue(Claims.EmailVerified), out var verified) && verified;
                if (email is not null && emailVerified)
                    user = await userManager.FindByEmailAsync(email);
                if (user is null)
                {
                    // With user creation disabled, an external identity with no local login and no
                    // verified email match is rejected with a 400.
                    if (options.DisableUserCreation)
                        return TypedResults.Problem("User not found.", statusCode: StatusCodes.Status400BadRequest);

                    // Without a usable name claim (missing, with characters the user name rules
                    // reject, or already taken) the user name is the provider name joined to the
                    // subject, for example "google" and "123" become "google123".
                    var userName = result.principal.FindFirstValue(Claims.Name);
                    // An empty AllowedUserNameCharacters skips the character check, so any name
                    // claim that is not already taken is kept as it is.
                    var allowedUserNameCharacters = userManager.Options.User.AllowedUserNameCharacters;
                    if (userName is null
                        || (!string.IsNullOrEmpty(allowedUserNameCharacters) && userName.Any(c => !allowedUserNameCharacters.Contains(c)))
                        || await userManager.FindByNameAsync(userName) is not null)
                        userName = $"{provider}{providerKey}";
                    // TUser needs a public parameterless constructor for Activator.CreateInstance.
                    // Values go through UserManager setters so the store's own normalization
                    // applies. Email stays null when the claim is missing, lockout is turned off,
                    // and the user is created without a password.
                    user = Activator.CreateInstance<TUser>();
                    await userManager.SetUserNameAsync(user, userName);
                    await userManager.SetEmailAsync(user, email);
                    await userManager.SetLockoutEnabledAsync(user, false);
                    var resultUser = await userManager.CreateAsync(user);
                    // The IdentityResult errors are dropped and a generic 400 is returned.
                    if (!resultUser.Succeeded)
                    {
                        return TypedResults.Problem("Error creating user.", statusCode: StatusCodes.Status400BadRequest);
                    }

                    // These handlers run only for a user created in this request, in the order
                    // they were injected, and each receives the external principal.
                    foreach (var userCreatedHandler in userCreatedHandlers)
                    {
                        await userCreatedHandler.UpdateUserAsync(user, provider, result.principal);
                    }
                }
            }

            // Crea un Login para el Proveedor de Identidad Externo
            await userManager.AddLoginAsync(user, new UserLoginInfo(provider, providerKey, null));
            // The local user id, not the external subject, is the subject of the new session and
            // of the issued tokens.
            var providerUserId = await userManager.GetUserIdAsync(user);
            // The provider's own session id, which may be null, is kept with the local session
            // through CreateSessionAsync.
            var providerSessionId = result.principal.FindFirstValue(Claims.SessionId);
            // client_id comes from the caller's current principal, not from the external one.
            var clientId = context.User.FindFirstValue(Claims.ClientId);

            if (clientId is null)
                return TypedResults.Problem("The client_id parameter cannot be found.", statusCode: StatusCodes.Status400BadRequest);

            var application = await applicationManager.FindByClientIdAsync(clientId, token);
            if (application is null)
            {
                // Unlike the checks above, an unknown application or a missing application id
                // throws, so the request ends in an exception rather than a typed problem result.
                throw new InvalidOperationException("Invalid application.");
            }

            var applicationId = await applicationManager.GetIdAsync(application, token);
            if (applicationId is null)
            {
                throw new InvalidOperationException("Invalid application id.");
            }

            // Crea una nueva sesión para el Login REQUERIDO PARA INFLUIR SIEMPRE EL AUTO LOGOUT ENTRE APLICACIONES
            var sessionId = await CreateSessionAsync(sessionManager, providerUserId, applicationId, provider, providerSessionId, token);
            // The new session id, the client id, the external scopes and the sign-in handlers are
            // all passed in to build the principal that the tokens will carry.
            var principal = await GenerateUserClaimsPrincipalAsync(providerUserId, sessionId, clientId, result.scopes, user, userManager, signInHandlers);

            // The sign-in context is built by hand as if it were a token endpoint request with the
            // client_credentials grant, so the server's sign-in handlers produce a token response
            // without a real token request. The base URI is the request's scheme and host, and the
            // request URI also adds the encoded path and query.
            var signinContext = new OpenIddictServerEvents.ProcessSignInContext(new OpenIddictServerTransaction
            {
                EndpointType = OpenIddictServerEndpointType.Token,
                Options = openIddictServerOptions.Value,
                Logger = logger,
                BaseUri = new($"{context.Request.Scheme}://{context.Request.Host}"),
                RequestUri = new(context.Request.Scheme + "://" + context.Request.Host + context.Request.GetEncodedPathAndQuery()),
                Request = new OpenIddictRequest { ClientId = clientId, GrantType = GrantTypes.ClientCredentials },
                Response = new OpenIddictResponse()
            })
            {
                // The Response set here, carrying the external state, replaces the transaction's
                // empty response as the object the sign-in fills.
                Principal = principal,
                Response = new OpenIddictResponse { State = result.state }
            };

            await dispatcher.DispatchAsync(signinContext);
            // The response filled by the dispatch is wrapped in an OpenIdResponse and returned
            // with 200.
            return TypedResults.Ok(new OpenIdResponse(signinContext.Response));
        });
    }

    /// <summary>
    /// API  - Obtiene los datos de usuario logueados, en caso de no existir el usuario, enviara un error 401 Challenge
    /// </summary>
    /// <param name="routes"></param>
    /// <param name="options"></param>
    internal static void MapUserInfoEndpoint<TUser>(IEndpointRouteBuilder routes, OpenIdEndpointOptions options) where TUser : class
    {
        routes.MapGet("connect/userinfo", [Authorize]
        [SwaggerOperation("Información de usuario", "Obtiene la información del usuario")] async Task<Results<Ok<Dictionary<string, object>>,
                                            ChallengeHttpResult>> (HttpContext context,
            [FromServices] IEnumerable<IUserInfoEventHandler<TUser>> handlers,
            [FromServices] IServiceProvider sp) =>
        {

            var userManager = sp.GetRequiredService<UserManager<TUser>>();
            // GetUserAsync finds the user through the configured user id claim of the validated
            // access token.
            var user = await userManager.GetUserAsync(context.User);
            if (user is null)
            {
                var properties = new AuthenticationProperties(new Dictionary<string, string?>
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.InvalidToken,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The specified access token is bound to an account that no longer exists.",
                });

                // A valid token whose account no longer exists triggers a challenge on the
                // OpenIddict server scheme with invalid_token and a description, so the client
                // gets an authentication error instead of empty data.
                return TypedResults.Challenge(properties, new List<string> { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme });
            }

            // The dictionary uses ordinal keys and always starts with sub. Every later group needs
            // both its option flag and the matching scope in the token.
            var claims = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                // Note: the "sub" claim is a mandatory claim and must be included in the JSON response.
                [Claims.Subject] = await userManager.GetUserIdAsync(user),
            };

            if (options.IncludeProfileInUserInfo && context.User.HasScope(Scopes.Profile))
            {
                var userName = await userManager.GetUserNameAsync(user);
                if (userName is not null)
                {
                    // name and preferred_username both take the user name.
                    claims[Claims.Name] = userName;
                    claims["preferred_username"] = userName;
                }
            }

            if (options.IncludeEmailInUserInfo && context.User.HasScope(Scopes.Email))
            {
                var email = await userManager.GetEmailAsync(user);
                if (email is not null)
                {
                    claims[Claims.Email] = email;
                    // email_verified is added only together with an email, from the store's
                    // confirmation flag; phone_number_verified below follows the same rule.
                    claims[Claims.EmailVerified] = await userManager.IsEmailConfirmedAsync(user);
                }
            }

            if (options.IncludePhoneInUserInfo && context.User.HasScope(Scopes.Phone))
            {
                var phoneNumber = await userManager.GetPhoneNumberAsync(user);
                if (phoneNumber is not null)
                {
                    claims[Claims.PhoneNumber] = phoneNumber;
                    claims[Claims.PhoneNumberVerified] = await userManager.IsPhoneNumberConfirmedAsync(user);
                }
            }

            if (options.IncludeRolesInUserInfo && context.User.HasScope(Scopes.Roles))
            {
                // Roles go in as the whole list from GetRolesAsync, which is added even when it is
                // empty.
                claims[Claims.Role] = await userManager.GetRolesAsync(user);
            }

            foreach (var item in handlers)
            {
                // Handlers get the same dictionary after the built-in claims, so they can add
                // entries or replace any of them.
                await item.PopulateClaimsAsync(claims, user);
            }
            return TypedResults.Ok(claims);
        });
    }

    /// <summary>
    /// Generate backchannel logout for a specific client.
    /// </summary>
    /// <param name="subject"></param>
    /// <param name="sessionId"></param>
    /// <param name="clientId"></param>
    /// <param name="context"></param>
    /// <param name="options"> The OpenIddict server options. </param>
    /// <param name="logger"> The logger instance to use for logging purposes. </param>
    /// <param name="applicationManager"> The OpenIddict application manager. </param>
    /// <param name="dispatcher"> The OpenIddict server dispatcher to use when dispatching the backchannel request. </param>
    /// <returns> A task that returns the generated logout token. </returns>
    static async ValueTask<string> GenerateBackchannelLogoutAsync(string? subject, string? sessionId, string? clientId, HttpContext context,
        OpenIddictServerOptions options,
        ILogger logger,
        IOpenIdApplicationManager? applicationManager,
        IOpenIddictServerDispatcher dispatcher)
    {
        // The principal starts from an empty, unauthenticated identity; sub and sid are added only
        // when they are given.
        var identity = new ClaimsIdentity();
        var principal = new ClaimsPrincipal(identity);

        if (subject is not null)
        {
            principal.AddClaim(Claims.Subject, subject);
        }
        if (sessionId is not null)
        {
            principal.AddClaim(Claims.SessionId, sessionId);
        }

        // the claim sid and the logout event needs to be included for back-channel logout
        principal.AddClaim("events", """{"http://schemas.openid.net/event/backchannel-logout":{ }}""", "JSON");

        // The creation date is the current UTC time, and the expiry below is counted from it.
        principal.SetCreationDate(DateTimeOffset.UtcNow);

        // Only the claims set above are on this principal, so the lifetime is decided next: first
        // from the application's setting, then from the server default.
        var lifetime = principal.GetIdentityTokenLifetime();

        // Note: when degraded mode is enabled, application permissions are not used and
        // the standard lifetime of ID tokens is used to ensure a fallback value is used.
        if (lifetime is null && !options.EnableDegradedMode && !string.IsNullOrEmpty(clientId))
        {
            // The per-application lookup runs only outside degraded mode and only when a client id
            // is given. A missing manager or an unknown client throws with the library's resource
            // messages.
            if (applicationManager is null)
            {
                throw new InvalidOperationException(Resources.ID0016);
            }

            var application = await applicationManager.FindByClientIdAsync(clientId);

            if (application is null)
            {
                throw new InvalidOperationException(Resources.ID0017);
            }

            var settings = await applicationManager.GetSettingsAsync(application);

            // The setting is parsed as a TimeSpan with the invariant culture, for example
            // "00:10:00" gives ten minutes. A missing or unparsable value leaves the lifetime
            // null.
            if (settings.TryGetValue("tkn_lft:idt", out var setting) && TimeSpan.TryParse(setting, CultureInfo.InvariantCulture, out var duration))
            {
                lifetime = duration;
            }
        }

        // The server's IdentityTokenLifetime is the fallback, and it can itself be null.
        lifetime ??= options.IdentityTokenLifetime;

        if (lifetime.HasValue)
        {
            // With a lifetime the token gets an expiry, for example created at 12:00 with ten
            // minutes gives 12:10. With none, no expiry is set.
            principal.SetExpirationDate(principal.GetCreationDate() + lifetime);
        }

        // The issuer is the configured one, else the current request's scheme and host.
        principal.SetClaim(Claims.Private.Issuer, (options.Issuer ?? new Uri($"{context.Request.Scheme}://{context.Request.Host}"))?.AbsoluteUri);

        if (!string.IsNullOrEmpty(clientId))
        {
            // Audience and authorized party are both the client id, and both are left out when no
            // client id is given.
            principal.SetAudiences(clientId);
            principal.SetClaim(Claims.AuthorizedParty, clientId);
        }

        // The token is generated as a JWT identity token with no entry in the token store, not as
        // a reference token, and without a stored payload, so it exists only as the returned
        // string.
        var processContext = new OpenIddictServerEvents.GenerateTokenContext(new OpenIddictServerTransaction
        {
            Options = options,
            Logger = logger
        })
        {
            Principal = principal,
            TokenType = "urn:ietf:params:oauth:token-type:id_token",
            TokenFormat = "urn:openiddict:params:oauth:token-format:jwt",

            ClientId = null,

            CreateTokenEntry = false,
            IsReferenceToken = false,
            PersistTokenPayload = false,
        };

        await dispatcher.DispatchAsync(processContext);

        // If the dispatch produced no token, the method throws instead of returning null.
        return processContext.Token ?? throw new InvalidOperationException("Failed generating logout token");
    }
}
