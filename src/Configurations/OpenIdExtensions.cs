/*
 * Maps a group of minimal-API endpoints that drive an OpenID Connect flow (authorize, consent,
 * token, userinfo, external provider login and callback, local and back-channel logout) and adds
 * extension methods that swap built-in OpenIddict client and server event handlers for JSON-aware
 * or custom ones. MapOpenIdApiEndpoints resolves OpenIdEndpointOptions, applies the caller's
 * changes, then calls each Add* method, and each one maps its route only when its Disable flag is
 * false. The endpoints pass remote identity and access tokens along through authentication
 * properties, claims and cookies, and use the session, token, authorization and application
 * managers to track sign-ins. The consent, token, callback and both logout handlers turn any
 * exception into a 500 problem response carrying the exception message. Each replacement
 * OpenIddict handler takes the Order of the handler it removes, so it runs at the same point in
 * the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Client;
using OpenIddict.Client.AspNetCore;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using Dalrazo.OpenId.Abstractions.Endpoints;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Abstractions.Primitives;
using Dalrazo.OpenId.Abstractions.Services;
using Dalrazo.OpenId.Abstractions.Exceptions;
using Dalrazo.OpenId.Abstractions.Models;
using Dalrazo.OpenId.Abstractions.Handlers;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.Configurations;

/// <summary>
/// Provides extensions methods for <see cref="IEndpointRouteBuilder"/>.
/// </summary>
public static partial class OpenIdExtensions {
    private const string NAMESPACE = "OpenId";

    /// <summary>
    /// True only for a non-null string that starts with one '/' not followed by '/' or '\'. For
    /// example "/" and "/home" pass, while "home", "//example.org" and "/\example.org" fail,
    /// because browsers treat the last two as links to another host.
    /// </summary>
    private static bool IsLocalUrl(string? url) =>
        url is not null && url.StartsWith('/') && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));

    /// <summary>
    /// Defines the controller used to handle default authorize operations to claim tokens by Identity request
    /// or authorization codes by external accounts.
    /// </summary>
    /// <typeparam name="TUser"></typeparam>
    /// <param name="routeGroup"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    private static RouteGroupBuilder AddAuthorizeEndpoint<TUser>(this RouteGroupBuilder routeGroup, OpenIdEndpointOptions options) where TUser : class{
        // When the flag is set, nothing is mapped and the group is returned unchanged; every Add*
        // method follows this pattern.
        if (!options.DisableAuthorize) {
            // The route needs an authenticated user through RequireAuthorization and skips
            // antiforgery validation, so form posts without an antiforgery token are accepted.
            routeGroup.MapPost("/authorize", async Task<Results<Ok<RedirectionResponse>, JsonHttpResult<ConsentRequiredError>, SignInHttpResult, ForbidHttpResult, ProblemHttpResult>> (string client_id, string redirect_uri, string response_type, string response_mode, string scope, string state, string nonce, string prompt, string code_challenge, string code_challenge_method, string request, HttpContext context, IOpenIdScopeManager scopeManager, IOpenIdAuthorizationManager authorizationManager, IOpenIdApplicationManager applicationManager, IServiceProvider serviceProvider, CancellationToken cancellationToken) => {
                // Retrieve the claims principal stored in the authorization code/device code/refresh token.
                var result = await context.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                // A failed or missing OpenIddict server authentication is answered with a Forbid
                // on the OpenIddict server scheme, with invalid_token properties, so the server
                // writes a protocol error response instead of the endpoint producing one.
                if (result is not { Succeeded: true }) {
                    return TypedResults.Forbid(
                        authenticationSchemes: new List<string> { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme },
                        properties: new AuthenticationProperties(new Dictionary<string, string?> {
                            [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.InvalidToken,
                            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The token is no longer valid."
                        }));
                }

                // Providers that implement IPriority are sorted by ascending Order, and the others
                // count as 0. OrderBy is stable, so equal values keep their registration order:
                // orders 5, none and -1 run as -1, none, 5.
                var authorities = serviceProvider.GetServices<IAuthorizationProvider<TUser>>()
                                            .OrderBy(d => d is IPriority p ? p.Order : 0);

                foreach (var authority in authorities) {
                    // Each provider is awaited in turn with the same principal, so changes one
                    // provider makes to the principal are visible to the providers after it and to
                    // the response built below.
                    await authority.Authorize(context, result.Principal);
                }

                // The response is built from the principal only after every authorization provider
                // has run.
                return HandleAuthorizeRequest(result.Principal);

            //Require authentication cookie to login.
            }).RequireAuthorization().DisableAntiforgery();
        }
        return routeGroup;
    }

    /// <summary>
    /// Defines the controller used to handle logout events from client in order to keep SSO state.
    /// </summary>
    /// <param name="routeGroup"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    private static RouteGroupBuilder AddBackchannelLogoutEndpoint<TUser>(this RouteGroupBuilder routeGroup, OpenIdEndpointOptions options) where TUser : class {
        if (!options.DisableBackchannelLogout) {
            // POST /logout/{provider} receives a provider's back-channel logout token from the
            // query and revokes the matching local session. It has no RequireAuthorization because
            // the call comes from the provider rather than from a signed-in browser.
            routeGroup.MapPost("/logout/{provider}",
                async Task<Results<NoContent, ProblemHttpResult>> (string provider, string logout_token, HttpContext context, IServiceProvider serviceProvider, IOptions<OpenIddictClientOptions> clientOptions, IOptions<OpenIddictServerOptions> serverOptions, IOpenIdApplicationManager applicationManager, IOpenIdSessionManager sessionManager, IOpenIdTokenManager tokenManager, IOpenIddictServerDispatcher dispatcher, ILogger<IEndpointRouteBuilder> endpointLogger, CancellationToken cancellationToken) => {
                    try {
                        // Retrieve the local token bound to the logout token sent by the provider.
                        var user = await tokenManager.FindByTokenAsync(logout_token);

                        // The session is looked up by the Id of the record found for the logout
                        // token. Either lookup returning null makes the member access throw, which
                        // the catch below turns into a 500.
                        var session = await sessionManager.FindByTokenAsync(user.Id);

                        // Revoking the session is the only state change here; no cookie is
                        // touched, because the request does not come from the user's browser.
                        await sessionManager.RevokeAsync(session.Id);

                        return TypedResults.NoContent();
                    } catch (Exception ex) {
                        // Every failure, including failed lookups, becomes a 500 problem whose
                        // detail is the exception message.
                        return TypedResults.Problem(detail: ex.Message, statusCode: 500);
                    }
                }).DisableAntiforgery();
        }
        return routeGroup;
    }

    /// <summary>
    /// Defines the controller used to handle consent from default loggin forms.
    /// </summary>
    /// <param name="routeGroup"></param>
    /// <param name="options" ></param>
    /// <returns></returns>
    private static RouteGroupBuilder AddConsentEndpoint(this RouteGroupBuilder routeGroup, OpenIdEndpointOptions options) {
        if (!options.DisableConsent) {
            // Records the signed-in user's consent for the client application. The route needs an
            // authenticated user and skips antiforgery validation.
            routeGroup.MapPost("/consent", async Task<Results<Ok<string>, ProblemHttpResult>> (string provider, string consent, HttpContext context, IOpenIdAuthorizationManager service, IOpenIdApplicationManager manager, CancellationToken cancellationToken) => {
                try {
                    // The authentication result's Properties must hold the remote identity token.
                    // A null Properties or a missing key throws (NullReferenceException or
                    // KeyNotFoundException), and the catch below reports it as a 500.
                    var authentication = await context.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

                    // Retrieve the token.
                    var token = authentication.Properties!.Items[OpenIddictClientAspNetCoreConstants.Tokens.BackchannelIdentityToken]!;
                    // TryGetValue leaves oldConsent null when no consent_required item was stored,
                    // which sends the flow past the early return.
                    authentication.Properties.Items.TryGetValue(Errors.ConsentRequired, out var oldConsent);

                    // If the stored item equals the consent_required error code (ignoring case),
                    // the consent value is echoed back and no authorization is created.
                    if (!string.IsNullOrEmpty(oldConsent) && oldConsent.Equals(Errors.ConsentRequired, StringComparison.OrdinalIgnoreCase)) {
                        return TypedResults.Ok(consent);
                    }

                    // Retrieve the user profile corresponding to the identity token.
                    var user = await service.GetAsync(token, tokenTypeHint: TokenTypeHints.IdToken, cancellationToken) ??
                               throw new InvalidOperationException("The user profile corresponding to the identity token cannot be found.");

                    // The provider value from the query appears only in this error text; the
                    // client comes from the application manager.
                    var client = await manager.GetClientAsync(cancellationToken) ?? throw new OpenIdException($"Application [{provider}] not found!");

                    // Persists the authorization that links the user found from the identity token
                    // to the client.
                    await service.CreateAsync(user, client, cancellationToken);

                    // On success the endpoint echoes the consent value the caller sent.
                    return TypedResults.Ok(consent);
                } catch (Exception ex) {
                    return TypedResults.Problem(detail: ex.Message, statusCode: 500);
                }
            //Require cookie to be identified
            }).RequireAuthorization().DisableAntiforgery();
        }
        return routeGroup;
    }

    /// <summary>
    /// Defines the redirect this backchannel controller uses to handle authentication to Identity Provider.
    /// </summary>
    /// <typeparam name="TUser"></typeparam>
    /// <param name="endpoints"></param>
    /// <param name="setupAction"></param>
    /// <returns></returns>
    public static IEndpointRouteBuilder MapOpenIdApiEndpoints<TUser>(this IEndpointRouteBuilder endpoints, Action<OpenIdEndpointOptions> setupAction = null) where TUser : class {
        OpenIdEndpointOptions options;
        // A temporary scope is used only to resolve options while endpoints are being mapped; the
        // options object stays in use after the scope is disposed.
        using (var scope = endpoints.ServiceProvider.CreateScope()) {
            // IOptions<T> values are cached for the application's lifetime, so the changes
            // setupAction makes below are also seen by later resolutions of the same options.
            options = scope.ServiceProvider.GetRequiredService<IOptions<OpenIdEndpointOptions>>().Value;

            // A null setupAction leaves the configured options as they are.
            setupAction?.Invoke(options);
        }
        return endpoints.MapOpenIdApiEndpoints<TUser>(options);
    }

    /// <summary>
    /// Map OpenId Api controllers.
    /// </summary>
    /// <typeparam name="TUser"></typeparam>
    /// <param name="endpoints"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    private static IEndpointRouteBuilder MapOpenIdApiEndpoints<TUser>(this IEndpointRouteBuilder endpoints, OpenIdEndpointOptions options) where TUser : class {
        ArgumentNullException.ThrowIfNull(endpoints);

        // A null Prefix maps the group at the root, and a null Tag becomes an empty OpenAPI tag.
        var routeGroup = endpoints.MapGroup(options.Prefix ?? string.Empty)
           .WithTags(options.Tag ?? string.Empty);

        // The mapping order does not change which routes exist, because each Add* method checks
        // only its own Disable flag.
        AddAuthorizeEndpoint<TUser>(routeGroup, options);
        AddConsentEndpoint(routeGroup, options);
        AddTokenEndpoint<TUser>(routeGroup, options);
        AddUserInfoEndpoint<TUser>(routeGroup, options);
        AddOauthLoginEndpoint(routeGroup, options);
        AddOauthLoginCallbackEndpoint<TUser>(routeGroup, options);
        AddLogoutEndpoint(routeGroup, options);
        AddBackchannelLogoutEndpoint<TUser>(routeGroup, options);

        // The original builder is returned, not the route group, so further chained mappings fall
        // outside the prefix.
        return endpoints;
    }

    /// <summary>
    /// Defines the controller used to handle the client logouts.
    /// </summary>
    /// <param name="routeGroup"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    private static RouteGroupBuilder AddLogoutEndpoint(this RouteGroupBuilder routeGroup, OpenIdEndpointOptions options) {
        if (!options.DisableLogout) {
            // POST /logout signs the current browser user out locally and revokes their session.
            // It requires an authenticated user, and antiforgery stays enabled for this route.
            routeGroup.MapPost("/logout",
                async Task<Results<Ok<RedirectionResponse>, NoContent, ProblemHttpResult>> (HttpContext context, IOpenIdTokenManager tokenManager, IOpenIdSessionManager sessionManager, IOpenIdApplicationManager applicationManager, IOpenIddictServerDispatcher dispatcher, IOptions<OpenIddictClientOptions> clientOptions, IOptions<OpenIddictServerOptions> serverOptions, ILogger<IEndpointRouteBuilder> endpointLogger, CancellationToken cancellationToken) => {
                    // Authentication uses the default scheme, so the remote identity token is read
                    // from the local sign-in cookie's properties. A missing token key throws
                    // KeyNotFoundException and ends in a 500.
                    try {
                        // Authenticate the current user with the default scheme.
                        var authentication = await context.AuthenticateAsync();

                        //Retrieve remote token saved on cookie.
                        var xreq = authentication.Properties!.Items[OpenIddictClientAspNetCoreConstants.Tokens.BackchannelIdentityToken]!;

                        // The remote identity token leads to a stored record, and that record's Id
                        // leads to the session.
                        var user = await tokenManager.FindByTokenAsync(xreq);

                        var session = await sessionManager.FindByTokenAsync(user.Id);

                        // The session is revoked before the cookie is cleared. If revocation
                        // throws, SignOutAsync is never reached and the user stays signed in
                        // locally.
                        await sessionManager.RevokeAsync(session.Id);

                        //Logout from the local cookie.
                        await context.SignOutAsync();

                        // Returns 204, with no body.
                        return TypedResults.NoContent();
                    } catch (Exception ex) {

                        // Any failure returns 500 with the exception message as detail.
                        return TypedResults.Problem(detail: ex.Message, statusCode: 500);
                    }
                }).RequireAuthorization();
        }
        return routeGroup;
    }

    /// <summary>
    /// Defines the controller responsible to handle logins from other external account providers.
    /// </summary>
    /// <param name="routeGroup"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    private static RouteGroupBuilder AddOauthLoginEndpoint(this RouteGroupBuilder routeGroup, OpenIdEndpointOptions options) {
        if (!options.DisableOauthLogin) {
            // POST /login/{provider} starts an external login by challenging the authentication
            // scheme whose name is the provider route value. An unregistered scheme name makes the
            // challenge fail when the result executes.
            routeGroup.MapPost("/login/{provider}",
                Results<Ok<RedirectionResponse>, ChallengeHttpResult, ProblemHttpResult> (string provider, string returnUrl, string source, HttpContext context, IOptions<OpenIddictClientOptions> clientOptions) => {
                    return TypedResults.Challenge(authenticationSchemes: new List<string> { $"{provider}" },
                        properties: new AuthenticationProperties(new Dictionary<string, string?>
                            { [BasePaths.ReturnUrlProperty] = IsLocalUrl(returnUrl) ? $"{returnUrl}" : $"{context.Request.PathBase}/" }));
                }).RequireAuthorization().DisableAntiforgery();
        }
        return routeGroup;
    }

    /// <summary>
    /// Defines the controller to handle the callback redirect from securied external account providers.
    /// </summary>
    /// <typeparam name="TUser"></typeparam>
    /// <param name="routeGroup"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    private static RouteGroupBuilder AddOauthLoginCallbackEndpoint<TUser>(this RouteGroupBuilder routeGroup, OpenIdEndpointOptions options) where TUser: class {
        if (!options.DisableOauthLoginCallback) {
            // POST /login/{provider}/callback completes an external login. It reads the provider's
            // result, finds the local user, builds a server principal, runs event handlers, and
            // then either asks for consent or signs in and drops short-lived token cookies.
            routeGroup.MapPost("/login/{provider}/callback",
                async Task<Results<Ok<OpenIdResponse>, ProblemHttpResult>> (string provider, string returnUrl, string source, string state, HttpContext context, IServiceProvider serviceProvider, IOptions<OpenIddictClientOptions> clientOptions, IOptions<OpenIddictServerOptions> serverOptions, IOpenIdSessionManager sessionManager, IOpenIdApplicationManager applicationManager, IOpenIddictServerDispatcher dispatcher, IEnumerable<ISignInEventHandler<TUser>> signHandlers, IEnumerable<IUserCreatedEventHandler<TUser>> createUserHandlers, ILogger<IEndpointRouteBuilder> endpointLogger, CancellationToken cancellationToken) => {
                    try {
                        // The OpenIddict client scheme validates the provider's callback. Its
                        // properties carry the remote identity and access tokens that the rest of
                        // this handler depends on.
                        var result = await context.AuthenticateAsync(OpenIddictClientAspNetCoreDefaults.AuthenticationScheme);
                        if (result is not { Succeeded: true }) {
                            // A failed client authentication is answered with a 401 problem
                            // instead of an exception.
                            return TypedResults.Problem(detail: "This request has been unexpectedly denied.", statusCode: StatusCodes.Status401Unauthorized);
                        }

                        // Collects the backchannel_id and backchannel_access items, if present,
                        // together with the two remote tokens under fixed keys. Indexing Items
                        // throws KeyNotFoundException when either OpenIddict token entry is
                        // missing.
                        var backChannelResponse = result.Properties.Items.Where(d => d.Key == "backchannel_id" || d.Key == "backchannel_access")
                                                        .Concat([new KeyValuePair<string, string?>(".BackchannelIdentityToken", result.Properties.Items[OpenIddictClientAspNetCoreConstants.Tokens.BackchannelIdentityToken]),
                                                                 new KeyValuePair<string, string?>(".BackchannelAccessToken", result.Properties.Items[OpenIddictClientAspNetCoreConstants.Tokens.BackchannelAccessToken])])
                                                        .ToDictionary(d => d.Key, d => d.Value, StringComparer.Ordinal);
                        // Both values may be null when the provider returned no such token; later
                        // cookie writes replace null with an empty string.
                        var remoteToken = backChannelResponse[".BackchannelIdentityToken"];
                        var remoteAccessToken = backChannelResponse[".BackchannelAccessToken"];

                        // The redirect target below prefers the RedirectUri stored by the client
                        // flow. Otherwise it unescapes returnUrl and prefixes PathBase, keeping
                        // the result only if it is local: PathBase "/app" and returnUrl "%2Fhome"
                        // give "/app/home", while an empty PathBase with "%2F%2Fx" gives "/".
                        var properties = result.Properties;

                        //Redirect to the appropriate callback, depending on the request.
                        var redirectUri = properties.RedirectUri ?? (IsLocalUrl(context.Request.PathBase + Uri.UnescapeDataString(returnUrl)) ? context.Request.PathBase + Uri.UnescapeDataString(returnUrl) : $"{context.Request.PathBase}/");
                        // The Server cookie is used only as the base of the consent redirect. If
                        // it is absent, the null interpolates as an empty string and the URL
                        // starts at "/connect/authorize".
                        var serverCookieProperty = context.Request.Cookies["Server"]!;

                        // The user service is resolved from the request's scoped services, so it
                        // shares the request's dependency-injection scope.
                        var userService = context.RequestServices.GetRequiredService<IOpenIdUserService<TUser>>();

                        //Serialize user without password.
                        var user = await userService.GetAsync(result.Principal.GetClaim(Claims.Subject)!, cancellationToken);
                        // When no user matches the subject claim, the email claim is tried as both
                        // user name and email. No match throws UnauthorizedAccessException, which
                        // the catch reports as a 500, not a 401.
                        if (user == null) {
                            user = await userService.GetByUserOrEmailAsync(result.Principal.GetClaim(Claims.Email)!, result.Principal.GetClaim(Claims.Email)!, cancellationToken)
                                ?? throw new UnauthorizedAccessException("User does not exists!");
                        }

                        // The client may be null here. It is passed on unchecked to the
                        // user-created handler.
                        var client = await applicationManager.GetClientAsync(cancellationToken);

                        var identity = new ClaimsIdentity(result.Principal.Claims, Schemes.Bearer, Claims.Name, Claims.Role)
                                    .SetClaim(Claims.Subject, result.Principal.GetClaim(Claims.Subject))
                                    .SetClaim(Claims.Email, result.Principal.GetClaim(Claims.Email))
                                    .SetClaim(Claims.Picture, result.Principal.GetClaim(Claims.Picture))
                                    .SetClaim(Claims.Issuer, result.Principal.GetClaim(Claims.Issuer))
                                    .SetClaim(".BackchannelIdentityToken", remoteToken)
                                    .SetClaim(".BackchannelAccessToken", remoteAccessToken)
                                    .SetAudiences($"{clientOptions.Value.BaseUri}{options.Prefix}{options.UserinfoPath}")
                                    .SetPresenters(result.Principal.GetClaim(Claims.Issuer) ?? "undefined")
                                    .SetScopes(result.Principal.GetScopes())
                                    .SetDestinations((claim) => [Destinations.AccessToken, Destinations.IdentityToken]);

                        // Both the access token and the identity token issued from this principal
                        // live for 8 hours.
                        var serverPrincipal = new ClaimsPrincipal(identity)
                                    .SetAccessTokenLifetime(TimeSpan.FromHours(8))
                                    .SetIdentityTokenLifetime(TimeSpan.FromHours(8));

                        // All sign-in handlers run in registration order and can change
                        // serverPrincipal before it is used below.
                        if (signHandlers.Any()) {
                            foreach (var handler in signHandlers) {
                                await handler.SigningIn(context: context, user: user!, principal: serverPrincipal, authenticationScheme: Setup.AuthenticationScheme);
                            }
                        }

                        // Only the first registered user-created handler is invoked; any others
                        // are ignored.
                        var createUserHandler = createUserHandlers.FirstOrDefault();
                        if (createUserHandler is not null) {
                            await createUserHandler.CreatingUser(context, serverPrincipal, user, client!);
                        }

                        // These properties carry the state and both remote tokens into the
                        // sign-in, and set the redirect target chosen above.
                        var forbidProps = new AuthenticationProperties(new Dictionary<string, string?>{
                            [Parameters.State] = state,
                            [OpenIddictClientAspNetCoreConstants.Tokens.BackchannelAccessToken] = remoteAccessToken,
                            [OpenIddictClientAspNetCoreConstants.Tokens.BackchannelIdentityToken] = remoteToken,
                        }) {
                            RedirectUri = redirectUri
                        };

                        //If redirection comes from expired session, so redirect user to local context login endpoint
                        if (result.Properties.Items.TryGetValue(Errors.ConsentRequired, out var consentMessage) && consentMessage!.Equals(Errors.ConsentRequired, StringComparison.OrdinalIgnoreCase)) {

                            // The raw, still-escaped returnUrl is used here, not the unescaped
                            // form used for redirectUri.
                            var consentBackchannelUri = returnUrl;

                            // A Provider_State cookie records that consent is pending for the next
                            // request.
                            context.Response.Cookies.Append("Provider_State", "Consent_Required");

                            return TypedResults.Ok(new OpenIdResponse {
                                Result = false,
                                RedirectUri = $"{serverCookieProperty}/connect/authorize?{Parameters.RedirectUri}={Uri.EscapeDataString(consentBackchannelUri ?? string.Empty)}&{Errors.ConsentRequired}={Prompts.Consent}",
                            });
                        }

                        // Signs in to the scheme named after the OpenIddict client scheme with "1"
                        // appended. If no such scheme is registered, SignInAsync throws
                        // InvalidOperationException, which ends in a 500. The two cookies that
                        // follow hold the remote tokens for three minutes, scoped to the request
                        // host.
                        await context.SignInAsync($"{OpenIddictClientAspNetCoreDefaults.AuthenticationScheme}1", serverPrincipal, properties: forbidProps);
                        //Rewrite server token issued event for backchannel.
                        context.Response.Cookies.Append(".Security.IS4", remoteToken ?? string.Empty, new CookieOptions { HttpOnly = true, IsEssential = true, SameSite = SameSiteMode.Lax, MaxAge = TimeSpan.FromMinutes(3), Secure = true, Domain = context.Request.Host.Host });
                        // The access-token cookie uses SameSite Strict, so unlike the Lax identity
                        // cookie it is not sent on cross-site navigations. A null token is stored
                        // as an empty value.
                        context.Response.Cookies.Append(".Security.IS4.SignIn", remoteAccessToken ?? string.Empty, new CookieOptions { HttpOnly = true, IsEssential = true, SameSite = SameSiteMode.Strict, MaxAge = TimeSpan.FromMinutes(3), Secure = true, Domain = context.Request.Host.Host });

                        // Result true means the caller should follow redirectUri itself, since the
                        // endpoint returns JSON instead of a redirect.
                        return TypedResults.Ok(new OpenIdResponse {
                            Result = true,
                            RedirectUri = redirectUri,
                        });
                    } catch (Exception ex) {
                        return TypedResults.Problem(detail: ex.Message, statusCode: 500);
                    }
                }).RequireAuthorization().DisableAntiforgery();
        }
        return routeGroup;
    }

    /// <summary>
    /// Defines the controller used to handle the JSON based response anthentication from clients.
    /// </summary>
    /// <typeparam name="TUser"></typeparam>
    /// <param name="routeGroup"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    private static RouteGroupBuilder AddTokenEndpoint<TUser>(this RouteGroupBuilder routeGroup, OpenIdEndpointOptions options) where TUser : class {
        if (!options.DisableToken) {
            // POST /token exchanges an authorization code or a refresh token. It has no
            // RequireAuthorization because OpenIddict validates the presented code or token
            // itself.
            routeGroup.MapPost("/token",
                async Task<Results<Ok<OpenIdResponse>, SignInHttpResult, JsonHttpResult<OpenIddictResponse>, ProblemHttpResult>> (string code, string code_verifier, string protocol, string redirect_uri, string task, string client_id, string grant_type, string request, string response_type, string response_mode, string scope, string state, HttpContext context, IOpenIdSessionManager manager, IOpenIdApplicationManager applicationManager, IEnumerable<ISignInEventHandler<TUser>> handlers, IServiceProvider serviceProvider, CancellationToken cancellationToken) => {
                    // GetOpenIddictServerRequest is null when OpenIddict did not handle this
                    // request, and that case falls through to the NotSupportedException below.
                    try {
                        // Retrieve the OpenIddict server request from the HTTP context
                        var openIddictRequest = context.GetOpenIddictServerRequest();
                        if (openIddictRequest is not null && openIddictRequest.IsAuthorizationCodeGrantType()) {
                            // Retrieve the claims principal stored in the authorization code
                            var authCode = await context.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

                            // An invalid or expired code becomes UnauthorizedAccessException,
                            // which the catch reports as a 500 with this message.
                            if (authCode is not { Succeeded: true }) {
                                throw new UnauthorizedAccessException("The auth token has expired, or has become invalid.");
                            }

                            // Validate self generated code.
                            var backchannelCode = authCode.Properties.Items[Parameters.Code];
                            // The client_id item must exist (otherwise KeyNotFoundException) and
                            // be non-null (otherwise OpenIdException).
                            var clientIdAsn = authCode.Properties.Items[Parameters.ClientId] ?? throw new OpenIdException("Invalid client identifier!");

                            // The code query parameter must match the code stored in the
                            // authenticated properties; any difference aborts the exchange.
                            if (code != backchannelCode) {
                                throw new OpenIdException("Client identifier not found");
                            }

                            // These become the sign-in properties, so stored tokens, scopes,
                            // audience and expiry carry into the new issuance. Each lookup throws
                            // when its key was not stored with the code.
                            var parameters = new Dictionary<string, string?>() {
                                [OpenIddictClientAspNetCoreConstants.Tokens.BackchannelIdentityToken] = authCode.Properties.Items[OpenIddictClientAspNetCoreConstants.Tokens.BackchannelIdentityToken],
                                [OpenIddictClientAspNetCoreConstants.Tokens.BackchannelAccessToken] = authCode.Properties.Items[OpenIddictClientAspNetCoreConstants.Tokens.BackchannelAccessToken],
                                [OpenIddictClientAspNetCoreConstants.Tokens.RefreshToken] = authCode.Properties.Items[OpenIddictClientAspNetCoreConstants.Tokens.RefreshToken],
                                [Parameters.ExpiresIn] = authCode.Properties.Items[Parameters.ExpiresIn],
                                [Claims.Private.Audience] = authCode.Properties.Items[Claims.Private.Audience],
                                [Claims.Private.Scope] = authCode.Properties.Items[Claims.Private.Scope],
                                [Parameters.Scope] = authCode.Properties.Items[Parameters.Scope],
                                [Parameters.Code] = code,
                                [Parameters.CodeVerifier] = code_verifier,
                                [Parameters.GrantType] = grant_type,
                                [Parameters.ClientId] = client_id,
                            };

                            var client = await applicationManager.GetClientAsync(cancellationToken);

                            // A principal with no subject claim cannot be linked to a session.
                            var subject = authCode.Principal.GetClaim(Claims.Subject) ?? throw new InvalidOperationException("The user profile corresponding to the authorization code cannot be found.");

                            // Records a session for this subject and client before tokens are
                            // issued.
                            await manager.CreateAsync(subject, client, cancellationToken);

                            // Only the first sign-in handler runs, and it gets no user object,
                            // only the principal.
                            var handler = handlers.FirstOrDefault();
                            if (handler is not null) {
                                await handler.SignedIn(context, user: null, authCode.Principal, Setup.AuthenticationScheme, cancellationToken);
                            }

                            // Signing in through the OpenIddict server scheme makes OpenIddict
                            // issue the token response from this principal and these properties.
                            return TypedResults.SignIn(authCode.Principal, new AuthenticationProperties(parameters), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                        }
                        // Check for refresh token grant type

                        if (openIddictRequest is not null && openIddictRequest.IsRefreshTokenGrantType()) {
                            // Retrieve the claims principal stored in the authorization code
                            var refreshToken = await context.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

                            // An invalid refresh token follows the same path as an invalid code
                            // and ends in a 500.
                            if (refreshToken is not { Succeeded: true }) {
                                throw new UnauthorizedAccessException("The auth token has expired, or has become invalid.");
                            }

                            // Validate self generated code.
                            refreshToken.Properties.Items.TryGetValue(Parameters.Code, out var refreshTokenCode);
                            // As with the code grant, client_id must be present and non-null.
                            var clientIdAsn = refreshToken.Properties.Items[Parameters.ClientId] ?? throw new OpenIdException("Invalid client identifier!");

                            // When no code was stored with the refresh token, refreshTokenCode is
                            // null and only a null code matches it.
                            if (code != refreshTokenCode) {
                                throw new OpenIdException("Client identifier not found");
                            }

                            // Same mapping as for the code grant, taken from the refresh token's
                            // stored properties.
                            var parameters = new Dictionary<string, string?>() {
                                [OpenIddictClientAspNetCoreConstants.Tokens.BackchannelIdentityToken] = refreshToken.Properties.Items[OpenIddictClientAspNetCoreConstants.Tokens.BackchannelIdentityToken],
                                [OpenIddictClientAspNetCoreConstants.Tokens.BackchannelAccessToken] = refreshToken.Properties.Items[OpenIddictClientAspNetCoreConstants.Tokens.BackchannelAccessToken],
                                [OpenIddictClientAspNetCoreConstants.Tokens.RefreshToken] = refreshToken.Properties.Items[OpenIddictClientAspNetCoreConstants.Tokens.RefreshToken],
                                [Parameters.ExpiresIn] = refreshToken.Properties.Items[Parameters.ExpiresIn],
                                [Claims.Private.Audience] = refreshToken.Properties.Items[Claims.Private.Audience],
                                [Claims.Private.Scope] = refreshToken.Properties.Items[Claims.Private.Scope],
                                [Parameters.Scope] = refreshToken.Properties.Items[Parameters.Scope],
                                [Parameters.Code] = code,
                                [Parameters.CodeVerifier] = code_verifier,
                                [Parameters.GrantType] = grant_type,
                                [Parameters.ClientId] = client_id,
                            };

                            // Session creation, handler invocation and sign-in repeat the
                            // code-grant steps, with the refresh token's principal.
                            var client = await applicationManager.GetClientAsync(cancellationToken);

                            // The subject is required here too; without it the refresh ends in a
                            // 500.
                            var subject = refreshToken.Principal.GetClaim(Claims.Subject) ?? throw new InvalidOperationException("The user profile corresponding to the authorization code cannot be found.");

                            await manager.CreateAsync(subject, client, cancellationToken);

                            // Again only the first sign-in handler is invoked, with no user
                            // object.
                            var handler = handlers.FirstOrDefault();
                            if (handler is not null) {
                                await handler.SignedIn(context, user: null, refreshToken.Principal, Setup.AuthenticationScheme, cancellationToken);
                            }

                            // Signing in again through the OpenIddict server scheme issues the
                            // refreshed tokens.
                            return TypedResults.SignIn(refreshToken.Principal, new AuthenticationProperties(parameters), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                        }

                        // Any other grant type, or a missing OpenIddict request, ends here and
                        // comes back as a 500.
                        throw new NotSupportedException("The specified grant type is not supported.");
                    } catch (Exception ex) {
                        return TypedResults.Problem(detail: ex.Message, statusCode: 500);
                    }
                }).DisableAntiforgery();
        }
        return routeGroup;
    }

    /// <summary>
    /// Defines the controller used to request user identity.
    /// </summary>
    /// <typeparam name="TUser"></typeparam>
    /// <param name="routeGroup"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    private static RouteGroupBuilder AddUserInfoEndpoint<TUser>(this RouteGroupBuilder routeGroup, OpenIdEndpointOptions options) where TUser : class {
        if (!options.DisableUserInfo) {
            // GET /userinfo returns the access token's claims as a JSON object, after optional
            // handlers have edited it. It requires an authenticated user.
            routeGroup.MapGet("/userinfo",
                async Task<Results<Ok<Dictionary<string, object>>, ChallengeHttpResult>> (HttpContext context, IEnumerable<IUserInfoEventHandler<TUser>> handlers, IServiceProvider serviceProvider) => {
                    // The OpenIddict server scheme validates the bearer access token sent with the
                    // request.
                    var result = await context.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                    if (result is not { Succeeded: true }) {
                        // A failed validation issues a challenge on the same scheme, so OpenIddict
                        // writes the error response.
                        return TypedResults.Challenge(authenticationSchemes: new List<string> { OpenIddictServerAspNetCoreDefaults.AuthenticationScheme });
                    }

                    var principal = result.Principal;

                    // Add all claims to the dictionary
                    var claimsDictionary = new Dictionary<string, object>();

                    foreach (var claim in principal.Claims) {
                        // Claims that share a type overwrite one another, so only the last one is
                        // returned: role claims "admin" then "user" yield "role": "user".
                        claimsDictionary[claim.Type] = claim.Value;
                    }

                    if (handlers.Any()) {
                        foreach (var handler in handlers) {
                            // Handlers run in registration order on the same dictionary, so each
                            // can add, change or remove entries seen by the handlers after it.
                            await handler.UserInfoAsync(context, principal, claimsDictionary);
                        }
                    }

                    // The dictionary is serialized as a flat JSON object.
                    return TypedResults.Ok(claimsDictionary);

                //Require cookie to be identified.
                }).RequireAuthorization();
        }
        return routeGroup;
    }

    /// <summary>
    /// Adds the handler parsing JSON payloads of redirection requests into OpenID Connect requests.
    /// </summary>
    /// <param name="builder">The services builder.</param>
    /// <returns>The <see cref="OpenIddictClientBuilder"/> instance.</returns>
    public static OpenIddictClientBuilder AddJsonHandlers(this OpenIddictClientBuilder builder) {
        //Remove form parsing handler for redirects & override the request extractor.
        builder.RemoveEventHandler(OpenIddictClientAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictClientEvents.ExtractRedirectionRequestContext>.Descriptor);
        // Replaces the client's redirection-request extractor with one that accepts JSON bodies
        // and otherwise defers to the default extractor.
        builder.AddEventHandler<OpenIddictClientEvents.ExtractRedirectionRequestContext>(descriptor => {
            descriptor.UseInlineHandler(async context => {
                // An OpenIddict transaction with no HTTP request cannot be handled; the
                // RequireHttpRequest filter added below normally keeps such transactions away.
                if (context.Transaction.GetHttpRequest() is not { } request) {
                    throw new InvalidOperationException();
                }

                // The content type is matched by prefix, so "application/json; charset=utf-8" also
                // counts as JSON.
                if (HttpMethods.IsPost(request.Method) &&
                    !string.IsNullOrEmpty(request.ContentType) &&
                    request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)
                ) {
                    // Enable buffering to allow multiple handlers to consume the request payload.
                    request.EnableBuffering();

                    try {
                        // A JSON body of null yields an empty request instead of null. Malformed
                        // JSON throws, and the finally block still rewinds the stream.
                        context.Request = await request.ReadFromJsonAsync<OpenIddictRequest>() ?? new();
                    }
                    finally {
                        // Reset the request body stream position so the request can be consumed by the other handlers.
                        request.Body.Position = 0;
                    }
                }
                else {
                    // Fall back to the default handler for non-JSON requests.
                    await new OpenIddictClientAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictClientEvents.ExtractRedirectionRequestContext>().HandleAsync(context);
                }
            });
            // The filter limits this handler to transactions that carry an HTTP request.
            descriptor.AddFilter<OpenIddictClientAspNetCoreHandlerFilters.RequireHttpRequest>();
            // Taking the removed handler's Order keeps request extraction at the same point,
            // before the handlers that read context.Request.
            descriptor.SetOrder(OpenIddictClientAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictClientEvents.ExtractRedirectionRequestContext>.Descriptor.Order);
        });
        return builder;
    }

    /// <summary>
    /// Adds the capability of this client to use a different redirection than the one registered in the providers. 
    /// </summary>
    /// <param name="builder">The services builder.</param>
    /// <returns>The <see cref="OpenIddictClientBuilder"/> instance.</returns>
    public static OpenIddictClientBuilder HandleAuthorizationRedirections(this OpenIddictClientBuilder builder) {
        //Remove default routine to avoid the endpoint overwrite.
        builder.RemoveEventHandler(OpenIddictClientAspNetCoreHandlers.Authentication.ProcessQueryRequest.Descriptor);
        //Apply custom handle to avoid endpoint overwrite.
        builder.AddEventHandler<OpenIddictClientEvents.ApplyAuthorizationRequestContext>(options => {
            // A scoped handler is created from the request's dependency-injection scope, so it can
            // use other scoped services.
            options.UseScopedHandler<CustomProcessQueryRequest>();
            options.AddFilter<OpenIddictClientAspNetCoreHandlerFilters.RequireHttpRequest>();
            // Using the replaced handler's Order keeps the custom handler where the default
            // query-request processing ran.
            options.SetOrder(OpenIddictClientAspNetCoreHandlers.Authentication.ProcessQueryRequest.Descriptor.Order);
        });
        return builder;
    }

    /// <summary>
    /// Allows to change the redirection endpoint Uri by avoiding ValidateEndpointUri to be executed. 
    /// </summary>
    /// <param name="builder">The services builder.</param>
    /// <returns>The <see cref="OpenIddictClientBuilder"/> instance.</returns>
    public static OpenIddictClientBuilder AllowDifferentRedirection(this OpenIddictClientBuilder builder) {
        // Removing the built-in endpoint URI validation and adding a custom one lets callbacks
        // arrive at a different URI than the one registered.
        builder.RemoveEventHandler(OpenIddictClientHandlers.ValidateEndpointUri.Descriptor);
        builder.AddEventHandler<OpenIddictClientEvents.ProcessAuthenticationContext>(options => {
            // A singleton handler is created once and shared by all requests.
            options.UseSingletonHandler<CustomValidateEndpointUri>();
            options.AddFilter<OpenIddictClientHandlerFilters.RequireStateTokenPrincipal>();
            // Together with the previous filter, this runs the custom check only when a state
            // token principal exists and has been validated.
            options.AddFilter<OpenIddictClientHandlerFilters.RequireStateTokenValidated>();
            // Takes the removed validator's Order so the custom validation runs at the same step
            // of authentication processing.
            options.SetOrder(OpenIddictClientHandlers.ValidateEndpointUri.Descriptor.Order);
        });
        return builder;
    }

    /// <summary>
    /// Adds the handlers parsing JSON payloads of token and authorization requests into OpenID Connect requests.
    /// </summary>
    /// <param name="builder">The services builder.</param>
    /// <returns>The <see cref="OpenIddictServerBuilder"/> instance.</returns>
    public static OpenIddictServerBuilder AddJsonHandlers(this OpenIddictServerBuilder builder) {
        //Remove form parsing handler for token requests and override the token request extractor.
        builder.RemoveEventHandler(OpenIddictServerAspNetCoreHandlers.ExtractPostRequest<OpenIddictServerEvents.ExtractTokenRequestContext>.Descriptor);
        // Token requests sent as JSON POST bodies are parsed here; other requests go to the
        // default form-based extractor.
        builder.AddEventHandler<OpenIddictServerEvents.ExtractTokenRequestContext>(descriptor => {
            descriptor.UseInlineHandler(async context => {
                // Fails when the transaction carries no HTTP request, which the filter below
                // normally prevents.
                if (context.Transaction.GetHttpRequest() is not { } request) {
                    throw new InvalidOperationException();
                }

                // Only POST bodies with a JSON content type (prefix match, ignoring case) take the
                // JSON path.
                if (HttpMethods.IsPost(request.Method) &&
                    !string.IsNullOrEmpty(request.ContentType) &&
                    request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)
                ) {
                    // Enable buffering to allow multiple handlers to consume the request payload.
                    request.EnableBuffering();

                    try {
                        // A null deserialization result becomes an empty request, and malformed
                        // JSON throws after the body has been rewound.
                        context.Request = await request.ReadFromJsonAsync<OpenIddictRequest>() ?? new();
                    }
                    finally {
                        // Reset the request body stream position so the request can be consumed by the other handlers.
                        request.Body.Position = 0;
                    }
                }
                else {
                    // Fall back to the default handler for non-JSON requests.
                    await new OpenIddictServerAspNetCoreHandlers.ExtractPostRequest<OpenIddictServerEvents.ExtractTokenRequestContext>().HandleAsync(context);
                }
            });
            // Limits the handler to transactions with an HTTP request.
            descriptor.AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>();
            // Keeps the removed extractor's Order so later token-request handlers still find
            // context.Request filled in.
            descriptor.SetOrder(OpenIddictServerAspNetCoreHandlers.ExtractPostRequest<OpenIddictServerEvents.ExtractTokenRequestContext>.Descriptor.Order);
        });

        //Remove form parsing handler for authorize requests and override the authorize request extractor.
        builder.RemoveEventHandler(OpenIddictServerAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictServerEvents.ExtractAuthorizationRequestContext>.Descriptor);
        // Authorization requests get the same JSON handling. The fallback is the GET-or-POST
        // extractor, so query-string authorize requests still work.
        builder.AddEventHandler<OpenIddictServerEvents.ExtractAuthorizationRequestContext>(descriptor => {
            descriptor.UseInlineHandler(async context => {
                // Fails when the transaction carries no HTTP request, as in the other extractors.
                if (context.Transaction.GetHttpRequest() is not { } request) {
                    throw new InvalidOperationException();
                }

                // The same JSON POST test as the token extractor.
                if (HttpMethods.IsPost(request.Method) &&
                    !string.IsNullOrEmpty(request.ContentType) &&
                    request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)
                ) {
                    // Enable buffering to allow multiple handlers to consume the request payload.
                    request.EnableBuffering();

                    try {
                        // An empty request replaces a null body. The finally block rewinds the
                        // stream so later handlers can read the body again.
                        context.Request = await request.ReadFromJsonAsync<OpenIddictRequest>() ?? new();
                    }
                    finally {
                        // Reset the request body stream position so the request can be consumed by the other handlers.
                        request.Body.Position = 0;
                    }
                }
                else {
                    // Fall back to the default handler for non-JSON requests.
                    await new OpenIddictServerAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictServerEvents.ExtractAuthorizationRequestContext>().HandleAsync(context);
                }
            });
            // Limits the handler to transactions with an HTTP request.
            descriptor.AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>();
            // Runs at the removed authorization extractor's Order.
            descriptor.SetOrder(OpenIddictServerAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictServerEvents.ExtractAuthorizationRequestContext>.Descriptor.Order);
        });
        return builder;
    }

    /// <summary>
    /// Adds the capability of this server to use a different redirection than the one registered in the clients. 
    /// </summary>
    /// <param name="builder">The services builder.</param>
    /// <returns>The <see cref="OpenIddictServerBuilder"/> instance.</returns>
    public static OpenIddictServerBuilder HandleAuthorizationRedirections(this OpenIddictServerBuilder builder) {
        //Remove default routine to avoid the endpoint overwrite.
        builder.RemoveEventHandler(OpenIddictServerAspNetCoreHandlers.Authentication.ProcessQueryResponse.Descriptor);
        //Apply custom handle to avoid endpoint overwrite.
        builder.AddEventHandler<OpenIddictServerEvents.ApplyAuthorizationResponseContext>(options => {
            // A scoped replacement for the default query-response writer for authorization
            // responses.
            options.UseScopedHandler<CustomProcessQueryResponse>();
            options.AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>();
            // Running at the removed handler's Order keeps the response written at the same stage.
            options.SetOrder(OpenIddictServerAspNetCoreHandlers.Authentication.ProcessQueryResponse.Descriptor.Order);
        });
        return builder;
    }

    /// <summary>
    /// Defines whether this request should apply security policy according with deployment strategy.
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="setupAction"></param>
    /// <returns></returns>
    public static IApplicationBuilder ConvertRedirectsToJson(this IApplicationBuilder builder, Action<RedirectionOptions> setupAction = null) {
        // A new RedirectionOptions is created on each call, not resolved from dependency
        // injection, so only setupAction configures it.
        var options = new RedirectionOptions();
        if (setupAction is not null) {
            setupAction.Invoke(options);
        }
        // Hands the configured options to the ConvertRedirectsToJson overload that takes
        // RedirectionOptions.
        return ConvertRedirectsToJson(builder,options);
    }
}
