/*
 * Serves the OpenID Connect endpoints of an identity server built on ASP.NET Core Identity and
 * OpenIddict: authorization, token issuance for several grant types, login through external
 * providers, user logout and back-channel logout, provider listing and user info. Actions read the
 * request OpenIddict has already parsed from the HttpContext, check users, applications,
 * authorizations and sessions through injected services, and usually finish with a SignIn result
 * that OpenIddict turns into a code or tokens, or with an error result. The nested helper builds
 * challenge properties, unpacks the external login callback, creates and touches session records
 * and builds claims principals with token destinations. Most token paths first create a session
 * and put its id in the principal as the session claim. Logout and back-channel logout later use
 * that id to revoke the session and the tokens tied to it.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Client;
using OpenIddict.Client.AspNetCore;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Extensiones.IdentityExtensions;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.OpenId.Extensiones;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Handlers;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.OpenIddict.Abstractions.Primitives;
using Dalrazo.OpenId.Recursos;
using Dalrazo.OpenId.Servicios;
using Dalrazo.OpenId.Servicios.Dominio;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.Controladores
{
    /// <summary>
    /// Generic over the user entity. The new() constraint lets the external-login callback build a
    /// fresh user with new TUser, and the User&lt;TUser&gt; constraint gives access to members such
    /// as Id, Email, Logins and Profile. Each action declares its own absolute route and takes its
    /// services as action parameters instead of through a constructor.
    /// </summary>
    [ApiController]
    public class OpenIdController<TUser> : ControllerBase where TUser : User<TUser>, new()
    {
        /// <summary>
        /// Stateless helpers shared by the actions. Being nested in the generic controller, they
        /// can use TUser directly, so their signatures accept UserManager&lt;TUser&gt; and sign-in
        /// handlers for the same user type.
        /// </summary>
        private static class Helper
        {

            /// <summary>
            /// Builds the AuthenticationProperties given to Challenge when a login through an
            /// external provider starts. State and scope are stored in Items under the callback
            /// keys, which travel with the external round trip and are read back by
            /// HandleOpenIdLoginCallbackAsync. Optional extra parameters go into Parameters.
            /// Nothing is awaited, so the result is wrapped in a completed task.
            /// </summary>
            public static Task<AuthenticationProperties> HandleOpenIdLoginAsync(string provider, string state, string scope, IDictionary<string, object> parameters = null)
            {
                var properties = new AuthenticationProperties
                {
                    Items =
                    {
                        ["callback.state"] = state ?? string.Empty,
                        ["callback.scope"] = scope ?? string.Empty
                    }
                };

                // The parameters argument is optional. When it is null, only the two callback
                // items are set.
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // The keys come from a dictionary and so are distinct. Add would throw on
                        // a repeated key, but one cannot occur here.
                        properties.Parameters.Add(parameter.Key, parameter.Value);
                    }
                }

                return Task.FromResult(properties);
            }

            /// <summary>
            /// Completes the external login by authenticating against the OpenIddict client scheme.
            /// It returns the external principal, the provider tokens, and the state and scope
            /// strings stored by HandleOpenIdLoginAsync. Any failure surfaces as an
            /// InvalidOperationException that propagates out of the calling action rather than as
            /// an error result.
            /// </summary>
            public static async ValueTask<(ClaimsPrincipal Principal, IEnumerable<AuthenticationToken> Tokens, string State, ImmutableArray<string> Scope)> HandleOpenIdLoginCallbackAsync(HttpContext context)
            {
                var result = await context.AuthenticateAsync(OpenIddictClientAspNetCoreDefaults.AuthenticationScheme);
                // A null authenticate result is treated as a malformed OpenID request.
                if (result == null) { throw new InvalidOperationException(OpenIdResource.BadOpenIdRequest); }

                // The property pattern requires a non-null principal whose identity reports
                // IsAuthenticated. An anonymous or failed result is rejected.
                if (result.Principal is not { Identity.IsAuthenticated: true })
                {
                    throw new InvalidOperationException(OpenIdResource.InvalidOperation);
                }

                // A missing ticket or missing properties yields an empty token sequence instead of
                // null, so callers can enumerate the result without checks.
                var tokens = result.Ticket?.Properties?.GetTokens() ?? Enumerable.Empty<AuthenticationToken>();
                var state = result.Ticket?.Properties?.GetString("callback.state");
                var scopeString = result.Ticket?.Properties?.GetString("callback.scope");
                // The stored scope string is split on single spaces and blank pieces are dropped.
                // For example "openid  profile" gives [openid, profile], and an empty string gives
                // an empty array.
                var scope = !string.IsNullOrWhiteSpace(scopeString)
                    ? scopeString.Split(' ').Where(s => !string.IsNullOrWhiteSpace(s)).ToImmutableArray()
                    : ImmutableArray<string>.Empty;

                return (result.Principal, tokens, state, scope);
            }

            /// <summary>
            /// Overload for callers that hold only the user id. It loads the user through
            /// UserManager, throws when the id is unknown, and then delegates to the overload that
            /// takes the entity.
            /// </summary>
            public static async ValueTask<ClaimsPrincipal> GenerateUserClaimsPrincipalAsync(string userId, string sessionId, string originSessionId, string clientId, string applicationUserId, ImmutableArray<string> scopes, UserManager<TUser> userManager, IEnumerable<ISignInEventHandler<TUser>> handlers, CancellationToken cancellationToken)
            {
                var user = await userManager.FindByIdAsync(userId);
                if (user == null) { throw new InvalidOperationException(OpenIdResource.InvalidUserId); }

                return await GenerateUserClaimsPrincipalAsync(userId, sessionId, originSessionId, clientId, applicationUserId, scopes, user, handlers, cancellationToken);
            }

            /// <summary>
            /// Builds the principal that OpenIddict serializes into tokens. It sets the subject and
            /// session id, adds the origin session id and an actor identity when they are supplied,
            /// and records the scopes. It then assigns destinations and finally lets every sign-in
            /// handler add claims for the user and client. Destinations are set through the
            /// OpenIddict extension that walks the claims present at that moment, so claims added
            /// later by handlers get no destination from GetDestinations.
            /// </summary>
            public static async ValueTask<ClaimsPrincipal> GenerateUserClaimsPrincipalAsync(string userId, string sessionId, string originSessionId, string clientId, string applicationUserId, ImmutableArray<string> scopes, TUser user, IEnumerable<ISignInEventHandler<TUser>> handlers, CancellationToken cancellationToken)
            {
                // Giving the identity a non-empty authentication type makes IsAuthenticated true.
                // OpenIddict needs that before it will sign the principal in.
                var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType);
                identity.SetClaim(OpenIddictConstants.Claims.Subject, userId);
                identity.SetClaim(ConstantesOpenId.ClaimTypes.SessionId, sessionId);
                // The osid claim is only added when a previous session id is passed. The
                // authorization-code grant does this; the other paths pass null.
                if (!string.IsNullOrEmpty(originSessionId))
                    identity.SetClaim("osid", originSessionId);

                // When an application user id is given, the token also carries that application
                // user as the actor. This is a separate ClaimsIdentity whose own subject claim
                // holds the id. The refresh grant later reads it back from the actor.
                if (applicationUserId != null)
                {
                    // Actor
                    identity.Actor = new();
                    // The actor's claims live on the actor identity, not on the main identity. The
                    // SetDestinations call below iterates only the main identity.
                    identity.Actor.SetClaim(OpenIddictConstants.Claims.Subject, applicationUserId);
                }

                // The scopes are recorded on the identity through the OpenIddict extension, so
                // OpenIddict can decide which tokens and resources the grant covers.
                identity.SetScopes(scopes);
                identity.SetDestinations(GetDestinations);

                // Handlers run one after another in the order the container supplies them. Each
                // receives the identity being built, the user entity and the client id, and may
                // add or change claims.
                foreach (var handler in handlers)
                {
                    await handler.PopulateClaimsIdentityAsync(identity, user, clientId, cancellationToken);
                }

                return new ClaimsPrincipal(identity);
            }

            /// <summary>
            /// Destination selector passed to SetDestinations. Claims with no destination are left
            /// out of every token, as the note below explains.
            /// </summary>
            private static IEnumerable<string> GetDestinations(Claim claim)
            {
                // Note: by default, claims are NOT automatically included in the access and identity tokens.
                // To allow OpenIddict to serialize them, you must attach them a destination, that specifies
                // whether they should be included in access tokens, in identity tokens or in both.

                switch (claim.Type)
                {
                    // Subject, session id and origin session id go to both tokens, so the identity
                    // token also carries the session ids needed to match a session at logout.
                    case OpenIddictConstants.Claims.Subject:
                    case ConstantesOpenId.ClaimTypes.SessionId:
                    case "osid":
                        yield return OpenIddictConstants.Destinations.AccessToken;
                        yield return OpenIddictConstants.Destinations.IdentityToken;
                        yield break;

                    // The Identity security stamp gets no destination, so it never leaves the
                    // server inside a token.
                    case "AspNet.Identity.SecurityStamp": yield break;

                    // Any other claim, including ones with an unrecognized type, goes only into
                    // the access token.
                    default:
                        yield return OpenIddictConstants.Destinations.AccessToken;
                        yield break;
                }
            }

            /// <summary>
            /// Touches a session by id. An unknown id throws InvalidOperationException. An
            /// exception from the update itself is caught and discarded, so the caller goes on to
            /// issue tokens even if the timestamp could not be saved.
            /// </summary>
            public static async ValueTask UpdateSessionLastActivityAsync(IOpenIdSessionManager manager, string sessionId, CancellationToken token)
            {
                var session = await manager.FindByIdAsync(sessionId, token);
                if (session is null)
                {
                    throw new InvalidOperationException(OpenIdResource.InvalidSessionId);
                }

                try
                {
                    await UpdateSessionLastActivityAsync(manager, session, token);
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Loads the session's current values into a descriptor, changes only LastActivity to
            /// the current UTC time, and writes the descriptor back. Populating first means the
            /// descriptor given to UpdateAsync carries the session's existing values for every
            /// other field.
            /// </summary>
            public static async ValueTask UpdateSessionLastActivityAsync(IOpenIdSessionManager manager, object session, CancellationToken token)
            {
                // The descriptor starts empty and is filled by PopulateAsync on the next line.
                // Reordering these steps would send default values to UpdateAsync.
                var descriptor = new OpenIdSessionDescriptor();
                await manager.PopulateAsync(descriptor, session, token);

                descriptor.LastActivity = DateTimeOffset.UtcNow;

                await manager.UpdateAsync(session, descriptor, token);
            }

            /// <summary>
            /// Creates a new session in the Valid status and returns its id. Both CreationDate and
            /// LastActivity are set to the current UTC time. The provider name and the provider
            /// session id are stored together or not at all. For example, the token grants pass
            /// (null, null) and store neither, while the external callback passes the provider name
            /// with the external session id. If that id is null, the provider name is dropped as
            /// well.
            /// </summary>
            public static async ValueTask<string> CreateSessionAsync(IOpenIdSessionManager manager, string subject, string applicationId, string providerName, string providerSessionId, GeoLocation geoLocation, string userAgent, CancellationToken token)
            {
                var descriptor = new OpenIdSessionDescriptor()
                {
                    Subject = subject,
                    ProviderName = providerSessionId is null ? null : providerName,
                    ProviderSessionId = providerSessionId,
                    Status = Statuses.Valid,
                    CreationDate = DateTimeOffset.UtcNow,
                    ApplicationId = applicationId,
                    GeoLocation = geoLocation,
                    UserAgent = userAgent,
                    LastActivity = DateTimeOffset.UtcNow,
                };

                // The manager persists the descriptor and returns the stored session object. The
                // id is read from that object afterwards, so it reflects whatever the store
                // assigned.
                var session = await manager.CreateAsync(descriptor, token);

                var id = await manager.GetIdAsync(session, token);
                // A null id counts as a failed creation and throws. A successful call therefore
                // always returns a non-null id.
                if (id == null)
                {
                    throw new InvalidOperationException(OpenIdResource.FailedSessionGeneration);
                }

                return id;
            }
        }

        /// <summary>
        /// Authorization endpoint for the code flow, called by an already authenticated user. It
        /// checks the request and the client application and maps the application type to a consent
        /// type. It then finds permanent authorizations covering every requested scope, and creates
        /// or extends one when this call carries user_consent=true. The result is a SignIn
        /// (OpenIddict issues the code), a consent_required error, or a 400 body listing the scopes
        /// to show on a consent screen.
        /// </summary>
        [Authorize]
        [HttpPost("oidc/authorize", Name = "Authorize")]
        [ProducesResponseType(200)]
        [SwaggerOperation("Autorización de aplicación", "Autoriza el acceso a la aplicación cliente a los datos del usuario")]
        [Consumes("application/x-www-form-urlencoded")]
        [IgnoreAntiforgeryToken]
        public async Task<ActionResult<RedirectionResponse>> Authorize(
            [FromForm(Name = "client_id")] string clientId,
            [FromForm(Name = "response_type")] string responseType,
            [FromForm(Name = "state")] string state,
            [FromForm(Name = "scope")] string scopes,
            [FromForm(Name = "redirect_uri")] string redirectUri,
            [FromForm(Name = "code_challenge")] string codeChallenge,
            [FromForm(Name = "code_challenge_method")] string codeChallengeMethod,
            [FromForm(Name = "response_mode")] string responseMode,
            [FromForm(Name = "nonce")] string nonce,
            [FromForm(Name = "prompt")] string prompt,
            [FromForm(Name = "user_consent")] bool? userConsent,
            HttpContext context,
            [FromServices] IServicioScopes<TUser> servicioScopes,
            [FromServices] IServicioAuthorizations<TUser> servicioAuthorizations,
            [FromServices] IServicioAuthorizationScopes<TUser> servicioAuthorizationScopes,
            [FromServices] IServicioApplications<TUser> servicioApplications,
            [FromServices] IServicioUsers<TUser> servicioUsers,
            CancellationToken token)
        {
            // Returns the request OpenIddict extracted and validated earlier in the pipeline. A
            // null result means this call did not go through the OpenIddict server endpoint
            // handling.
            var request = context.GetOpenIddictServerRequest();
            if (request == null) { return BadRequest(OpenIdResource.BadOpenIdRequest); }

            // Validamos el FlowType
            if (!request.IsAuthorizationCodeFlow())
            {
                // Only the authorization code flow is accepted. Implicit and hybrid response types
                // are rejected here with a 400.
                return BadRequest(OpenIdResource.InvalidGrantType);
            }

            // Validamos la request
            if (request.ClientId == null) { return BadRequest(OpenIdResource.RequiredClientId); }

            // The application is looked up by the client_id bound from the form. The check just
            // above is on the OpenIddict request's client id.
            var application = await servicioApplications.GetApplications()
                .FirstOrDefaultAsync(a => a.ClientId == clientId, token);

            if (application == null)
            {
                return BadRequest(OpenIdResource.InvalidClientId);
            }

            // The user id comes from the caller's authenticated principal. A caller without one
            // gets a 400, not a challenge.
            var userId = context.GetUserId();
            if (userId == null) { return BadRequest(OpenIdResource.InvalidUserId); }

            // The application id is needed below to filter and create authorizations, so a null id
            // stops the request.
            if (application.Id == null) { return BadRequest(OpenIdResource.InvalidApplicationId); }

            var authorizationType = application.ApplicationType switch
            {
                // If the consent is external (e.g when authorizations are granted by a sysadmin),
                // immediately return an error if no authorization can be found in the database.
                ApplicationType.NonAutonomous => OpenIddictConstants.ConsentTypes.Explicit,

                // OwnedNonAutonomous, implicit authorizations are automatically created if none is found in the database.
                ApplicationType.OwnedNonAutonomous => OpenIddictConstants.ConsentTypes.Implicit,

                _ => null
            };

            // Application types that map to neither Explicit nor Implicit have no consent handling
            // and are rejected.
            if (authorizationType == null) { return BadRequest(OpenIdResource.InvalidApplicationType); }

            // The requested scopes come from the parsed OpenIddict request. The query that follows
            // loads the user's permanent, valid authorizations for this application together with
            // their scopes, and then keeps only those that hold every requested scope. For
            // example, with a request for [openid, profile], an authorization holding [openid] is
            // dropped and one holding [openid, profile, email] is kept. With no requested scopes,
            // All is true, so every loaded authorization counts.
            var requestedScopes = request.GetScopes().ToArray();

            // Buscamos si el usuario ha dado consentimiento en la aplicación
            var authorizations = await servicioAuthorizations.GetAuthorizations()
                .Where(a => a.UserId == userId && a.ApplicationId == application.Id
                    && a.Status == Status.Valid && a.Type == Dalrazo.OpenId.Modelos.Dominio.AuthorizationType.Permanent)
                .Include(a => a.Scopes)
                .ToListAsync(token);

            // Verificamos que haya autorizaciones válidas donde cada scope se ofrezca en la autorización
            var validAuthorizations = authorizations.Where(a =>
                    requestedScopes.All(scopeId =>
                        a.Scopes.Any(authorizationScope => authorizationScope.ScopeId == scopeId)))
                .ToList();

            // New consent is recorded only when no loaded authorization covers the request and the
            // form says user_consent=true. An existing permanent authorization for the pair is
            // extended; otherwise a new one is created. In both cases it is then treated as valid
            // for the rest of this request.
            if (!validAuthorizations.Any() && userConsent == true)
            {
                // The first loaded authorization is reused even if it covers only some of the
                // requested scopes. The missing scopes are added to it in the else branch.
                var authorization = authorizations.FirstOrDefault();
                // When the user has no permanent authorization for this application, a new
                // Permanent, Valid record is created and its scopes are added one row at a time.
                if (authorization == null)
                {
                    // Creamos la autorización si no existe
                    authorization = await servicioAuthorizations.CreateAuthorizationAsync(new Authorization<TUser>()
                    {
                        ApplicationId = application.Id,
                        UserId = userId,
                        Type = Dalrazo.OpenId.Modelos.Dominio.AuthorizationType.Permanent,
                        Status = Status.Valid,
                        CreationDate = DateTimeOffset.UtcNow,
                    }, token);

                    // One AuthorizationScope row is written per requested scope. Each row is
                    // linked through the id of the authorization that the create call returned.
                    foreach (var scope in requestedScopes)
                    {
                        // Each scope row is created with its own call.
                        await servicioAuthorizationScopes.CreateAuthorizationScopeAsync(new AuthorizationScope<TUser>()
                        {
                            AuthorizationId = authorization.Id,
                            ScopeId = scope
                        }, token);
                    }
                }
                else
                {
                    // Añadimos los scopes que no existan
                    foreach (var scope in requestedScopes)
                    {
                        // Scopes already on the authorization, as loaded through Include, are
                        // skipped, so re-consenting does not create duplicate rows.
                        if (!authorization.Scopes.Any(s => s.ScopeId == scope))
                        {
                            // Only the missing scope is added. Scopes already granted but not
                            // requested this time stay on the authorization.
                            await servicioAuthorizationScopes.CreateAuthorizationScopeAsync(new AuthorizationScope<TUser>()
                            {
                                AuthorizationId = authorization.Id,
                                ScopeId = scope
                            }, token);
                        }
                    }
                }

                // Indicamos que la autorización es válida
                validAuthorizations.Add(authorization);
            }

            // Verificamos si el usuario ya dio consentimiento
            // Comprobamos si la aplicación requiere un nivel de consentimiento menor del permanente
            switch (authorizationType)
            {
                case OpenIddictConstants.ConsentTypes.External when !validAuthorizations.Any():
                    // Forbid with the OpenIddict server scheme makes OpenIddict answer with an
                    // OAuth error response whose error code is consent_required.
                    return Forbid(
                            authenticationSchemes: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme,
                            properties: new AuthenticationProperties(new Dictionary<string, string>
                            {
                                [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.ConsentRequired,
                                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = OpenIdResource.AuthorizationNotAllowed
                            }));

                // Sign-in cases. Implicit applications always sign in. Explicit applications sign
                // in when a covering authorization exists, unless the request asks for
                // prompt=consent and this call lacks user_consent=true. For example, an explicit
                // client with prompt=consent and no user_consent falls through to the
                // consent-screen result, even if the user consented before.
                case OpenIddictConstants.ConsentTypes.Implicit:
                case OpenIddictConstants.ConsentTypes.External when validAuthorizations.Any():
                case OpenIddictConstants.ConsentTypes.Explicit when validAuthorizations.Any() && !(request.HasPromptValue(OpenIddictConstants.PromptValues.Consent) && userConsent != true):
                    // Si ya tenemos autorizaciones válidas
                    var userInDb = await servicioUsers.GetUsers().FirstOrDefaultAsync(u => u.Id == userId, token);

                    // The user id from the principal must still exist in the user store before a
                    // code is issued.
                    if (userInDb == null)
                    {
                        // A missing user gets a plain 400 rather than an OAuth error response.
                        return BadRequest(OpenIdResource.InvalidUser);
                    }

                    // Name and role claim types are set to the OpenID claim names so that Name and
                    // IsInRole read the matching claims.
                    var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType, OpenIddictConstants.Claims.Name, OpenIddictConstants.Claims.Role);
                    // The caller's current session id is copied into the code. The token
                    // endpoint's authorization-code branch reads it back and records it as the
                    // origin session (osid) of the new session it creates.
                    identity.SetClaim(OpenIddictConstants.Claims.Subject, userId)
                        .SetClaim(ConstantesOpenId.ClaimTypes.SessionId, context.User.GetClaim(ConstantesOpenId.ClaimTypes.SessionId));

                    // Añadir los scopes solicitados (en el flujo explícito sólo si ha dado consentimiento)
                    IEnumerable<string> grantedScopes = authorizationType != OpenIddictConstants.ConsentTypes.Explicit || userConsent == true
                        ? requestedScopes
                        : requestedScopes.Where(s => s != OpenIddictConstants.Scopes.OfflineAccess).ToImmutableArray();
                    // For explicit consent without user_consent=true in this call, offline_access
                    // is removed from the granted scopes, so OpenIddict will not issue a refresh
                    // token. For example, a request for [openid, offline_access] grants only
                    // [openid]. Implicit applications, or calls that carry the consent, receive
                    // every requested scope.
                    identity.SetScopes(grantedScopes);

                    // Returning SignIn with the OpenIddict server scheme hands the principal to
                    // OpenIddict. OpenIddict creates the authorization code and builds the
                    // response sent back to the client.
                    return SignIn(new ClaimsPrincipal(identity), new AuthenticationProperties(), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

                // With prompt=none no consent screen may be shown, so when no sign-in case
                // matched, the request ends with a consent_required error instead of the scope
                // list.
                case OpenIddictConstants.ConsentTypes.Explicit when request.HasPromptValue(OpenIddictConstants.PromptValues.None):
                case OpenIddictConstants.ConsentTypes.Systematic when request.HasPromptValue(OpenIddictConstants.PromptValues.None):
                    // Return a "consent_required" error if the consent is not active (granted)
                    return Forbid(
                        authenticationSchemes: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme,
                        properties: new AuthenticationProperties(new Dictionary<string, string>
                        {
                            [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.ConsentRequired,
                            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = OpenIdResource.ConsentRequired
                        }));

                // Consent screen data. The Scope rows for the requested ids are loaded, and
                // requested ids with no row are dropped. A missing display name falls back to the
                // scope id and a missing description to an empty string. The caller can show this
                // data and repeat the request with user_consent=true.
                default:
                    // Meterle el application en los scopes pendientes
                    var pending_scopes = (await servicioScopes.GetScopes().Where(s => requestedScopes.Contains(s.Id)).ToListAsync(token))
                        .Select(s => new ConsentRequiredError.ScopeInfo { Id = s.Id, DisplayName = s.DisplayName ?? s.Id, Description = s.Description ?? "" })
                        .ToList();

                    // The error body carries the application's display name, or its client id when
                    // there is none, together with its image and the pending scopes. It is sent as
                    // a 400.
                    return BadRequest(new ConsentRequiredError(application.DisplayName ?? application.ClientId, application.Image, pending_scopes.ToArray()));
            }
        }

        /// <summary>
        /// Back-channel logout receiver for an external provider. It has no Authorize attribute;
        /// the request is checked only by validating the logout token against the provider's
        /// configuration. The token must be a JWT with a subject or session id, carry the
        /// back-channel logout event and have no nonce. Matching local sessions and their tokens
        /// are then revoked, and the action answers 204.
        /// </summary>
        [HttpPost("oidc/logout/{provider}", Name = "BackchannelLogout")]
        [ProducesResponseType(204)]
        [SwaggerOperation("Fin de sessiones de proveedor", "Cierra las sessiones asociadas a la sesión del proveedor de identidad y propaga el cierre de sesión a las aplicaciones cliente")]
        [Consumes("application/x-www-form-urlencoded")]
        [IgnoreAntiforgeryToken]
        public async Task<ActionResult> BackchannelLogout(
            [FromRoute] string provider,
            [FromForm(Name = "logout_token")] string logoutToken,
            HttpContext context,
            [FromServices] UserManager<TUser> userManager,
            [FromServices] IOptions<OpenIddictClientOptions> openIddictClientOptions,
            [FromServices] IOptions<OpenIddictServerOptions> openIddictServerOptions,
            [FromServices] IOpenIdApplicationManager applicationManager,
            [FromServices] IOpenIdSessionManager sessionManager,
            [FromServices] IOpenIdTokenManager tokenManager,
            [FromServices] IOpenIddictServerDispatcher dispatcher,
            [FromServices] ILogger<OpenIdController<TUser>> logger,
            CancellationToken token)
        {
            // The provider in the route must match a registered OpenIddict client provider name.
            // Any other name gets a 400.
            var registration = openIddictClientOptions.Value.Registrations.FirstOrDefault(r => r.ProviderName == provider);
            if (registration is null)
            {
                return BadRequest(OpenIdResource.InvalidProvider);
            }

            // A static configuration on the registration is used first. Otherwise it is fetched
            // from the registration's configuration manager, and with neither available the
            // provider is rejected.
            var configuration = registration.Configuration ?? (registration.ConfigurationManager is not null
                ? await registration.ConfigurationManager.GetConfigurationAsync(token) : null);

            if (configuration is null)
            {
                return BadRequest(OpenIdResource.InvalidProvider);
            }

            // The registration's validation parameters are cloned, so the changes below apply only
            // to this validation and do not alter the shared registration object.
            var parameters = registration.TokenValidationParameters.Clone();
            // Valid issuers are derived only when the registration sets none. An issuer whose path
            // is just "/" is accepted with and without its trailing slash; the [..^1] range cuts
            // the last character. An issuer with an empty path is accepted with and without an
            // added slash. Any other issuer is accepted exactly as given, and a null issuer leaves
            // the list null.
            parameters.ValidIssuers ??= configuration.Issuer switch
            {
                // Issuer with a root path: accept it with and without the trailing slash.
                { AbsolutePath: "/", Query.Length: 0, Fragment.Length: 0 } issuer
                    => new[] { issuer.AbsoluteUri, issuer.AbsoluteUri[..^1] },
                // Issuer without a path: accept it with and without a trailing slash.
                { AbsolutePath.Length: 0, Query.Length: 0, Fragment.Length: 0 } issuer
                    => new[] { issuer.AbsoluteUri, issuer.AbsoluteUri + "/" },
                { } issuer
                    => new[] { issuer.AbsoluteUri },
                null => null
            };

            // Issuer validation is on only when a list of valid issuers exists. A configuration
            // without an issuer therefore validates the token without an issuer check.
            parameters.ValidateIssuer = parameters.ValidIssuers is not null;
            // Signing keys from the registration, if any, are combined with the keys from the
            // provider configuration. When the registration has none, the configuration keys are
            // used alone.
            parameters.IssuerSigningKeys = (parameters.IssuerSigningKeys?.Concat(configuration.SigningKeys))
                                                         ?? configuration.SigningKeys;

            // Only tokens whose typ header is JWT pass validation.
            parameters.ValidTypes = new[] { "JWT" };

            // The OpenIddict client's JsonWebTokenHandler checks the signature, issuer and the
            // other parameters. Any failure returns 400 with the invalid token message.
            var result = await openIddictClientOptions.Value.JsonWebTokenHandler.ValidateTokenAsync(logoutToken, parameters);
            if (!result.IsValid)
            {
                return BadRequest(OpenIdResource.InvalidToken);
            }

            // The identity from validation becomes a principal so claims can be read by type. The
            // subject is the user id at the provider and the session id is the provider's session
            // id.
            var principal = new ClaimsPrincipal(result.ClaimsIdentity);
            var subject = principal.FindFirstValue(OpenIddictConstants.Claims.Subject);
            var providerSessionId = principal.FindFirstValue(ConstantesOpenId.ClaimTypes.SessionId);

            // At least one of the two identifiers is needed to find sessions. Either one alone is
            // enough.
            if (subject is null && providerSessionId is null)
            {
                return BadRequest("sub claim, sid claim or both is required.");
            }

            // The events claim must be a JSON object with at least one member, and one of its
            // members must be the back-channel logout event name. A missing claim, an empty object
            // or a missing member is rejected.
            var events = principal.FindFirstValue("events");
            if (events is null || JsonSerializer.Deserialize<Dictionary<string, object>>(events) is not
                {
                    Count: > 0
                } claims ||
                !claims.ContainsKey("http://schemas.openid.net/event/backchannel-logout"))
            {
                return BadRequest("Invalid events claim.");
            }

            // A logout token may not carry a nonce, so a token that has one is refused.
            if (principal.FindFirstValue(OpenIddictConstants.Claims.Nonce) is not null)
            {
                return BadRequest("nonce claim is not allowed.");
            }

            // The local user id stays null unless a local user has an external login for this
            // provider whose key equals the token's subject.
            string? userId = null;

            if (subject is not null)
            {
                // The lookup uses the provider name from the route as the login provider, matching
                // how the external-login callback stores logins.
                var user = await userManager.FindByLoginAsync(provider, subject);
                if (user is not null)
                {
                    userId = await userManager.GetUserIdAsync(user);
                }
            }

            // With no linked user and no provider session id there is nothing to match, so the
            // call ends with 204 and nothing is revoked. For example, a token with only a subject
            // unknown locally ends here.
            if (userId is null && providerSessionId is null)
                return NoContent();

            // The session manager is asked for valid sessions matching the user id, the provider
            // and the provider session id; either identifier may be null. Each session found is
            // revoked, and then every token recorded under that session's id is revoked too.
            await foreach (var session in sessionManager.FindAsync(userId, Statuses.Valid, provider, providerSessionId, token))
            {
                await sessionManager.TryRevokeAsync(session);
                // The session id is read per session to find the tokens issued with it. Token
                // revocation results are not checked.
                await foreach (var tokenSesion in tokenManager.FindBySessionIdAsync(await sessionManager.GetIdAsync(session, token), token))
                    await tokenManager.TryRevokeAsync(tokenSesion, token);
            }

            // The answer is 204 whether or not any session matched.
            return NoContent();
        }

        /// <summary>
        /// Logout for the calling user. It revokes the session named in the caller's principal
        /// together with its tokens. For a session that came from the external provider checked
        /// below, it returns that provider's end-session endpoint so the client can end the
        /// provider session as well; otherwise it returns 204.
        /// </summary>
        [Authorize]
        [HttpPost("oidc/logout", Name = "Logout")]
        [ProducesResponseType(200)]
        [SwaggerOperation("Fin de sessión", "Cierra la sessión del usuario y propaga el cierre de sesión a las aplicaciones cliente")]
        public async Task<ActionResult<RedirectionResponse>> Logout(
                HttpContext context,
                [FromServices] IOpenIdTokenManager tokenManager,
                [FromServices] IOpenIdSessionManager sessionManager,
                [FromServices] IOpenIdApplicationManager applicationManager,
                [FromServices] IOpenIddictServerDispatcher dispatcher,
                [FromServices] IOptions<OpenIddictClientOptions> openIddictClientOptions,
                [FromServices] IOptions<OpenIddictServerOptions> openIddictServerOptions,
                [FromServices] ILogger<OpenIdController<TUser>> logger,
                CancellationToken token)
        {
            // The session id comes from the caller's principal. Without one the request is a 400.
            var sessionId = context.GetSessionId();
            var clientId = User.FindFirstValue(OpenIddictConstants.Claims.ClientId);

            // validamos la entrada de usuario
            if (sessionId == null)
            {
                return BadRequest(OpenIdResource.SessionIdRequired);
            }

            // An unknown session id gives 204, the same answer as a completed logout.
            var session = await sessionManager.FindByIdAsync(sessionId, token);
            if (session == null)
            {
                return NoContent();
            }

            // Revocation of the session and of every token recorded under its id happens inside
            // one try block. Any exception is logged and its message returned as a 400.
            try
            {
                // revocamos la session y sus tokens relacionados
                await sessionManager.TryRevokeAsync(session);
                await foreach (var tokenSesion in tokenManager.FindBySessionIdAsync(sessionId, token))
                    await tokenManager.TryRevokeAsync(tokenSesion, token);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An error occurred while processing the logout request.");
                return BadRequest(ex.Message);
            }

            // The provider data is read from the session object after revocation. A redirect is
            // only considered when both the provider name and the provider session id are present.
            var providerName = await sessionManager.GetProviderNameAsync(session, token);
            var providerSessionId = await sessionManager.GetProviderSessionIdAsync(session, token);

            // Buscamos el registro del proveedor
            if (providerName != null && providerSessionId != null)
            {
                // Si el proveedor tiene end-session-endpoint devolvemos una redirección
                if (providerName == "dalrazo")
                {
                    // The redirect applies only to the single provider name compared in the
                    // condition above. The registration is searched by that name, and the
                    // null-conditional access lets a missing registration fall through to a null
                    // configuration.
                    var registration = openIddictClientOptions.Value.Registrations.FirstOrDefault(r => r.ProviderName == providerName);

                    // As in back-channel logout, a static configuration is preferred and the
                    // configuration manager is the fallback.
                    var configuration = registration?.Configuration ?? (registration?.ConfigurationManager is not null
                    ? await registration.ConfigurationManager.GetConfigurationAsync(token) : null);

                    // A provider session without a usable configuration gives a 400, after the
                    // local session has already been revoked.
                    if (configuration is null)
                    {
                        return BadRequest(OpenIdResource.InvalidProvider);
                    }

                    // Only a configuration that publishes an end-session endpoint yields a
                    // redirect. Otherwise the call ends with 204.
                    if (configuration.EndSessionEndpoint is not null)
                    {
                        // The response carries the endpoint's absolute URI as it appears in the
                        // configuration.
                        return Ok(new RedirectionResponse(configuration.EndSessionEndpoint.AbsoluteUri));
                    }
                }
            }

            // Reached for local sessions, for other providers, and when the provider has no
            // end-session endpoint.
            return NoContent();
        }

        /// <summary>
        /// Starts an external login for an authenticated caller. It checks that the provider is
        /// registered, stores the caller's state and scope in the challenge properties, and
        /// challenges the authentication scheme whose name equals the provider name. The stored
        /// values come back in OAuthLoginCallback.
        /// </summary>
        [Authorize]
        [HttpPost("oidc/login/{provider}", Name = "OAuthLogin")]
        [ProducesResponseType(200)]
        [SwaggerOperation("Login mediante proveedor", "Inicia el proceso de login mediante un proveedor de identidad")]
        [IgnoreAntiforgeryToken]
        [Consumes("application/x-www-form-urlencoded")]
        public async Task<ActionResult<RedirectionResponse>> OAuthLogin(
                [FromRoute] string provider,
                [FromForm] string state,
                [FromForm] string scope,
                [FromServices] IOptions<OpenIddictClientOptions> openIddictClientOptions)
        {
            // An unregistered provider name is rejected before any challenge is issued.
            var registration = openIddictClientOptions.Value.Registrations.FirstOrDefault(r => r.ProviderName == provider);

            if (registration is null)
                return BadRequest(OpenIdResource.InvalidProvider);

            // No extra parameters are passed, so the properties hold only the two callback items.
            var properties = await Helper.HandleOpenIdLoginAsync(provider, state, scope);

            // The collection expression builds the single-element scheme list for Challenge.
            return Challenge(properties, [provider]);
        }

        /// <summary>
        /// Completes an external login and answers with tokens directly. It reads the external
        /// principal and finds or creates the local user, then checks lockout and identifies the
        /// calling application from the caller's client_id claim. After creating a session and
        /// building the principal, it runs OpenIddict's sign-in processing through the dispatcher.
        /// The response body holds the generated tokens instead of a redirect.
        /// </summary>
        [Authorize]
        [HttpPost("oidc/login/{provider}/callback", Name = "OAuthLoginCallback")]
        [ProducesResponseType(200)]
        [SwaggerOperation("Callback de login mediante proveedor", "Completa el proceso de login mediante un proveedor de identidad y genera tokens y nueva sesión")]
        [IgnoreAntiforgeryToken]
        [Consumes("application/x-www-form-urlencoded")]
        public async Task<ActionResult<OpenIdResponse>> OAuthLoginCallback(
                [FromRoute] string provider,
                [FromForm(Name = "code")] string code,
                [FromForm(Name = "iss")] string iss,
                [FromForm(Name = "state")] string state,
                HttpContext context,
                [FromServices] IServicioUsers<TUser> servicioUsers,
                [FromServices] IServicioUserLogins<TUser> servicioUserLogins,
                [FromServices] UserManager<TUser> userManager,
                [FromServices] IOptions<OpenIddictClientOptions> openIddictClientOptions,
                [FromServices] IOptions<OpenIddictServerOptions> openIddictServerOptions,
                [FromServices] IOpenIdSessionManager sessionManager,
                [FromServices] IServicioApplications<TUser> servicioApplications,
                [FromServices] IOpenIddictServerDispatcher dispatcher,
                [FromServices] IEnumerable<ISignInEventHandler<TUser>> signInHandlers,
                [FromServices] ILogger<OpenIdController<TUser>> logger,
                [FromServices] IGeoLocationService geoLocationServices,
                [FromServices] IOptions<IdentityEndpointOptions> options,
                [FromServices] ILookupNormalizer normalizer,
                CancellationToken cancellationToken)
        {
            // The route's provider must be registered, as in OAuthLogin.
            var registration = openIddictClientOptions.Value.Registrations.FirstOrDefault(r => r.ProviderName == provider);

            if (registration is null)
                return BadRequest(OpenIdResource.InvalidProvider);

            // Throws if the OpenIddict client cannot authenticate the callback. The state and
            // scope are the values stored when the login started.
            var (principal, tokens, providerState, scope) = await Helper.HandleOpenIdLoginCallbackAsync(context);

            // The external subject is the provider key that links the provider account to a local
            // user. Without it no user can be matched.
            var providerKey = principal.FindFirstValue(OpenIddictConstants.Claims.Subject);
            if (providerKey is null)
            {
                return BadRequest(OpenIdResource.BadOAuthLoginProviderKeyMissing);
            }

            // Generate claims
            var user = await servicioUsers.GetUsers().FirstOrDefaultAsync(u => u.Logins.Any(l => l.LoginProvider == provider && l.ProviderKey == providerKey), cancellationToken);
            // No local user has a login with this provider and key, so the code tries to match by
            // email and then either links the login to that user or creates a new user.
            if (user == null)
            {
                // Try to fin user by email in principal
                var email = principal.FindFirstValue(OpenIddictConstants.Claims.Email);
                // email_verified counts only when it parses as a boolean true; a missing or
                // unparseable value means unverified.
                var emailVerified = bool.TryParse(principal.FindFirstValue(OpenIddictConstants.Claims.EmailVerified), out var verified) && verified;
                // A missing or unverified email is replaced by a value built from the provider and
                // the key. For example, provider x with key 42 gives x@42. Such values match only
                // users created earlier from the same external account.
                if (email == null || !emailVerified) { email = $"{provider}@{providerKey}"; }

                // The email is normalized with the injected normalizer so it can be compared with
                // the stored NormalizedEmail.
                var normalizedEmail = normalizer.NormalizeEmail(email);

                // A local user with the same normalized email gets the external login linked to it
                // in the else branch below. Otherwise a new user is created, unless registration
                // is disabled.
                user = await servicioUsers.GetUsers().FirstOrDefaultAsync(u => u.NormalizedEmail == normalizedEmail, cancellationToken);
                if (user == null)
                {
                    // When registration is disabled, an external account with no local match is
                    // refused with Forbid.
                    if (options.Value.DisableRegister)
                    {
                        return Forbid();
                    }

                    // User not found, create user
                    var name = principal.FindFirstValue(OpenIddictConstants.Claims.PreferredUsername) ?? principal.FindFirstValue(OpenIddictConstants.Claims.Name);
                    // The new user uses the email as user name, starts with EmailConfirmed set and
                    // with lockout enabled, and is created together with its profile and external
                    // login in one call.
                    user = new TUser
                    {
                        Email = email,
                        UserName = email,

                        // Dont miss email confirmation
                        EmailConfirmed = true,

                        // Dont miss lockout enabled
                        LockoutEnabled = true,
                    };

                    // Add profile
                    user.Profile = new()
                    {
                        UserId = user.Id,
                        User = user,
                        Name = name
                    };

                    // Add login
                    user.Logins = new List<UserLogin<TUser>>
                    {
                        new()
                        {
                            UserId = user.Id,
                            LoginProvider = provider,
                            ProviderKey = providerKey,
                            ProviderDisplayName = registration.ProviderDisplayName
                        }
                    };

                    // The service returns the stored user, which replaces the local instance so
                    // later steps use the saved entity.
                    user = await servicioUsers.CreateUserAsync(user, cancellationToken);
                }
                else
                {
                    // User found, associate login
                    await servicioUserLogins.CreateUserLoginAsync(new()
                    {
                        UserId = user.Id,
                        LoginProvider = provider,
                        ProviderKey = providerKey,
                        ProviderDisplayName = registration.ProviderDisplayName
                    }).ConfigureAwait(false);
                }
            }

            // The lockout check covers found, newly linked and newly created users alike.
            if (await userManager.IsLockedOutAsync(user))
            {
                return Forbid();
            }

            // Generar claims para el usuario
            var userId = user.Id;
            // The external principal's osid value is stored below as the session's provider
            // session id, which back-channel logout later matches against.
            var originSessionId = principal.FindFirstValue("osid");
            // The client id comes from the caller's own principal, not from the form. The
            // application must exist and have both a user and an id.
            var clientId = context.User.FindFirstValue(OpenIddictConstants.Claims.ClientId);
            if (clientId == null) { return BadRequest(OpenIdResource.RequiredClientId); }

            var application = await servicioApplications.GetApplications().FirstOrDefaultAsync(a => a.ClientId == clientId, cancellationToken);
            if (application == null) { return BadRequest(OpenIdResource.InvalidApplication); }

            // The application's user becomes the actor on the issued identity.
            var applicationUserId = application.UserId;
            if (applicationUserId is null) { return BadRequest(OpenIdResource.InvalidApplicationNoUser); }

            var applicationId = application.Id;
            if (applicationId is null) { return BadRequest(OpenIdResource.InvalidApplicationId); }

            // Obtener ip y user agent del contexto
            var ip = context.Request.Headers["User-Ip"].FirstOrDefault()
                 ?? context.Request.Headers["X-Forwarded-For"].FirstOrDefault()
                 ?? context.Connection.RemoteIpAddress?.ToString();

            // The client IP is taken from the User-Ip header, then from the first X-Forwarded-For
            // value, then from the connection. It may be null, and it is passed unchanged to the
            // geolocation service.
            var geoLocation = await geoLocationServices.GetGeoLocationAsync(ip, cancellationToken);

            // The User-Agent header, which may be absent, is stored on the session.
            var userAgent = context.Request.Headers["User-Agent"].FirstOrDefault();

            // Crear session e identidad
            var sessionId = await Helper.CreateSessionAsync(sessionManager, userId, applicationId, provider, originSessionId, geoLocation, userAgent, cancellationToken);

            // The scopes come from the scope string stored at login start. No origin session is
            // passed, so this principal has no osid claim.
            var claimsPrincipal = await Helper.GenerateUserClaimsPrincipalAsync(userId, sessionId, null, clientId, applicationUserId, scope, user, signInHandlers, cancellationToken);

            // Builds an OpenIddict server transaction by hand that looks like a token request with
            // the client_credentials grant for this client. The base and request URIs are built
            // from the current request's scheme and host.
            var transaction = new OpenIddictServerTransaction
            {
                EndpointType = OpenIddictServerEndpointType.Token,
                Request = new()
                {
                    ClientId = clientId,
                    GrantType = GrantTypes.ClientCredentials,
                },
                Options = openIddictServerOptions.Value,
                Logger = logger,
                BaseUri = new Uri($"{context.Request.Scheme}://{context.Request.Host}"),
                Response = new(),
                RequestUri = new Uri($"{context.Request.Scheme}://{context.Request.Host}{context.Request.GetEncodedPathAndQuery()}")
            };

            // The sign-in context carries the new principal, and its response starts with the
            // state from the callback, so that state is echoed back next to the tokens.
            var processSignInContext = new OpenIddictServerEvents.ProcessSignInContext(transaction)
            { Principal = claimsPrincipal, Response = new() { State = providerState } };
            // The dispatcher runs the registered OpenIddict sign-in handlers, which generate the
            // tokens and write them into the context response. That response is then wrapped in
            // OpenIdResponse and returned with 200.
            await dispatcher.DispatchAsync(processSignInContext);

            // Devolver respuesta
            return Ok(new OpenIdResponse(processSignInContext.Response));
        }

        /// <summary>
        /// Lists the registered external providers as id and display name pairs. Nothing is
        /// awaited, so the array is wrapped in a completed task.
        /// </summary>
        [Authorize]
        [HttpGet("oidc/providers", Name = "Providers")]
        [ProducesResponseType(200)]
        [SwaggerOperation("Proveedores de identidad disponiblesn", "Obtiene la lista de proveedores de identidad disponibles")]
        public Task<ActionResult<Provider[]>> Providers(
                [FromServices] IOptions<OpenIddictClientOptions> openIddictClientOptions,
                [FromServices] ILogger<OpenIdController<TUser>> logger,
                CancellationToken token)
        {
            // One entry per client registration, in registration order, using the provider name as
            // the id.
            var providers = openIddictClientOptions.Value.Registrations.Select(r => new Provider
            {
                Id = r.ProviderName,
                Name = r.ProviderDisplayName
            }).ToArray();

            // Returned with 200 even when no provider is registered, in which case the array is
            // empty.
            return Task.FromResult<ActionResult<Provider[]>>(Ok(providers));
        }

        /// <summary>
        /// Token endpoint without an Authorize attribute; it works on the request OpenIddict has
        /// parsed. It branches on the grant type: client credentials, authorization code, refresh
        /// token, a custom impersonation grant and password. Every branch except refresh creates a
        /// new session. All branches end with a SignIn that OpenIddict turns into tokens, and an
        /// unknown grant throws.
        /// </summary>
        [HttpPost("oidc/token", Name = "Token")]
        [ProducesResponseType(200)]
        [SwaggerOperation("Creación de tokens", "Genera tokens y una nueva sesión o refresca los tokens de la sesión")]
        [Consumes("application/x-www-form-urlencoded")]
        [IgnoreAntiforgeryToken]
        public async Task<ActionResult<OpenIdResponse>> Token(
                [FromForm(Name = "grant_type")] string grantType,
                [FromForm(Name = "client_id")] string clientId,
                [FromForm(Name = "client_secret")] string clientSecret,
                [FromForm(Name = "scope")] string scope,
                [FromForm(Name = "code")] string code,
                [FromForm(Name = "redirect_uri")] string redirectUri,
                [FromForm(Name = "code_verifier")] string codeVerifier,
                [FromForm(Name = "refresh_token")] string refreshToken,
                [FromForm(Name = "username")] string username,
                [FromForm(Name = "password")] string password,
                [FromForm(Name = "two_factor_code")] string twoFactorCode,
                [FromForm(Name = "two_factor_recovery_code")] string twoFactorRecoveryCode,
                HttpContext context,
                [FromServices] IOpenIdSessionManager sessionManager,
                [FromServices] IOpenIdApplicationManager applicationManager,
                [FromServices] IEnumerable<ISignInEventHandler<TUser>> handlers,
                [FromServices] SignInManager<TUser> signInManager,
                [FromServices] IGeoLocationService geoLocationServices,
                CancellationToken cancellationToken)
        {
            // A call that did not pass through the OpenIddict token endpoint has no parsed request
            // and gets a 400.
            var request = context.GetOpenIddictServerRequest();
            if (request == null) { return BadRequest(OpenIdResource.BadOpenIdRequest); }

            // Validamos el FlowType y los permisos
            if (request.IsClientCredentialsGrantType())
            {
                // Client credentials: the token is issued for the user attached to the
                // application. The application and its user must exist, and that user must not be
                // locked out.
                if (clientId == null) { return BadRequest(OpenIdResource.RequiredClientId); }

                // An unknown client id or a missing subject or id on the application throws
                // instead of returning an error result.
                var application = await applicationManager.FindByClientIdAsync(clientId, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplication);
                var subject = await applicationManager.GetSubjectAsync(application, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationNoUser);
                var applicationId = await applicationManager.GetIdAsync(application, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationId);

                // Get the user database entry and validate if user exists and is not locked out
                var user = await signInManager.UserManager.FindByIdAsync(subject) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationNoUser);
                // A locked-out application user gets an access_denied response with 401.
                if (await signInManager.UserManager.IsLockedOutAsync(user))
                {
                    return Unauthorized(new OpenIddictResponse
                    {
                        Error = Errors.AccessDenied,
                        ErrorDescription = OpenIdResource.LockedUser
                    });
                }

                // Obtener ip y user agent del contexto
                var ip = context.Request.Headers["User-Ip"].FirstOrDefault()
                     ?? context.Request.Headers["X-Forwarded-For"].FirstOrDefault()
                     ?? context.Connection.RemoteIpAddress?.ToString();

                // The IP and user agent are found the same way as in the external callback and are
                // stored on the new session.
                var geoLocation = await geoLocationServices.GetGeoLocationAsync(ip, cancellationToken);

                var userAgent = context.Request.Headers["User-Agent"].FirstOrDefault();

                // Create a new session.
                var sessionId = await Helper.CreateSessionAsync(sessionManager, subject, applicationId, null, null, geoLocation, userAgent, cancellationToken);

                if (sessionId == null)
                {
                    return BadRequest(OpenIdResource.ErrorGeneratingSession);
                }

                // No actor and no origin session are set. The overload that takes a user id loads
                // the user again to run the handlers.
                var principal = await Helper.GenerateUserClaimsPrincipalAsync(subject, sessionId, null, clientId, null, request.GetScopes(), signInManager.UserManager, handlers, cancellationToken);

                // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                return SignIn(principal, new AuthenticationProperties(), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
            else if (request.IsAuthorizationCodeGrantType())
            {
                // Retrieve the claims principal stored in the authorization code/refresh token.
                var result = await context.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                // The principal comes from the authorization code that OpenIddict validated, which
                // is the one built by the Authorize action.
                if (!result.Succeeded || result.Principal is not { } principal)
                {
                    return Unauthorized(new OpenIddictResponse
                    {
                        Error = Errors.InvalidRequest,
                        ErrorDescription = OpenIdResource.InvalidCode,
                    });
                }

                // Validar tokens de sesión
                var subject = principal.GetClaim(OpenIddictConstants.Claims.Subject);
                // The code must carry both the subject and the session id copied in Authorize. A
                // code without them is refused.
                var sessionIdClaim = principal.GetClaim(ConstantesOpenId.ClaimTypes.SessionId);

                if (subject == null || sessionIdClaim == null)
                {
                    return Unauthorized(new OpenIddictResponse
                    {
                        Error = Errors.InvalidRequest,
                        ErrorDescription = OpenIdResource.InvalidCode,
                    });
                }

                if (clientId == null) { return BadRequest(OpenIdResource.RequiredClientId); }

                // The application found by client id supplies the new session's application id and
                // the actor subject.
                var application = await applicationManager.FindByClientIdAsync(clientId, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplication);
                var applicationId = await applicationManager.GetIdAsync(application, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationId);
                var applicationUserId = await applicationManager.GetSubjectAsync(application, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationNoUser);

                // Obtener ip y user agent del contexto
                var ip = context.Request.Headers["User-Ip"].FirstOrDefault()
                     ?? context.Request.Headers["X-Forwarded-For"].FirstOrDefault()
                     ?? context.Connection.RemoteIpAddress?.ToString();

                // The IP and user agent are collected the same way as in the other branches.
                var geoLocation = await geoLocationServices.GetGeoLocationAsync(ip, cancellationToken);

                var userAgent = context.Request.Headers["User-Agent"].FirstOrDefault();

                // Create a new session.
                var sessionId = await Helper.CreateSessionAsync(sessionManager, subject, applicationId, null, null, geoLocation, userAgent, cancellationToken);

                if (sessionId == null)
                {
                    return BadRequest(OpenIdResource.ErrorGeneratingSession);
                }

                // A new session is created for the token. The session id found in the code becomes
                // the osid claim, and the application's user becomes the actor.
                var claimsPrincipal = await Helper.GenerateUserClaimsPrincipalAsync(subject, sessionId, sessionIdClaim, clientId, applicationUserId, request.GetScopes(), signInManager.UserManager, handlers, cancellationToken);

                // Touches the session just created, so its last activity is set once more after
                // the principal is built.
                await Helper.UpdateSessionLastActivityAsync(sessionManager, sessionId, cancellationToken);

                // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                return SignIn(claimsPrincipal, new AuthenticationProperties(), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
            else if (request.IsRefreshTokenGrantType())
            {
                // Retrieve the claims principal stored in the authorization code/refresh token.
                var result = await context.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                // The principal comes from the refresh token that OpenIddict validated.
                if (!result.Succeeded || result.Principal is not { } principal)
                {
                    return Unauthorized(new OpenIddictResponse
                    {
                        Error = Errors.InvalidRequest,
                        ErrorDescription = OpenIdResource.InvalidToken,
                    });
                }

                // Validar tokens de sesión
                var subject = principal.GetClaim(OpenIddictConstants.Claims.Subject);
                // Subject and session id are required here, as in the code grant.
                var sessionIdClaim = principal.GetClaim(ConstantesOpenId.ClaimTypes.SessionId);

                if (subject == null || sessionIdClaim == null)
                {
                    return Unauthorized(new OpenIddictResponse
                    {
                        Error = Errors.InvalidRequest,
                        ErrorDescription = OpenIdResource.InvalidToken,
                    });
                }

                // A client id is required even though it only reaches the sign-in handlers.
                if (clientId == null) { return BadRequest(OpenIdResource.RequiredClientId); }

                // No new session is created: the refresh keeps the session id from the token. The
                // actor subject is copied from the old principal's actor, if it has one, while
                // osid is not carried over. Scopes come from the refresh request.
                var claimsPrincipal = await Helper.GenerateUserClaimsPrincipalAsync(
                    subject, sessionIdClaim, null, clientId, (principal.Identity as ClaimsIdentity)?.Actor?.GetClaim(OpenIddictConstants.Claims.Subject), request.GetScopes(), signInManager.UserManager, handlers, cancellationToken);

                // Touches the existing session. If that session no longer exists the lookup throws
                // and no tokens are issued.
                await Helper.UpdateSessionLastActivityAsync(sessionManager, sessionIdClaim, cancellationToken);

                // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                return SignIn(claimsPrincipal, new AuthenticationProperties(), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
            else if (string.Equals(request.GrantType, "personated_client_credentials", StringComparison.Ordinal))
            {
                // Custom grant compared with ordinal, case-sensitive matching. It issues tokens
                // whose subject is the user named in username, acting through the application's
                // own user.
                if (clientId == null) { return BadRequest(OpenIdResource.RequiredClientId); }

                var application = await applicationManager.FindByClientIdAsync(clientId, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplication);

                // Validate the username parameter.
                if (username == null)
                {
                    return BadRequest(OpenIdResource.RequiredUsername);
                }

                // The target user is found by email, using the username field.
                var user = await signInManager.UserManager.FindByEmailAsync(username);
                if (user == null)
                {
                    return BadRequest(OpenIdResource.InvalidUser);
                }

                // The application's user becomes the actor of the token and the subject of the new
                // session.
                var subject = await applicationManager.GetSubjectAsync(application, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationNoUser);
                var applicationId = await applicationManager.GetIdAsync(application, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationId);

                // The lockout check applies to the application's user.
                var existingUser = await signInManager.UserManager.FindByIdAsync(subject) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationNoUser);
                if (await signInManager.UserManager.IsLockedOutAsync(existingUser))
                {
                    return Unauthorized(new OpenIddictResponse
                    {
                        Error = Errors.AccessDenied,
                        ErrorDescription = OpenIdResource.LockedUser
                    });
                }

                // Obtener ip y user agent del contexto
                var ip = context.Request.Headers["User-Ip"].FirstOrDefault()
                     ?? context.Request.Headers["X-Forwarded-For"].FirstOrDefault()
                     ?? context.Connection.RemoteIpAddress?.ToString();

                // The IP and user agent are collected as in the other branches.
                var geoLocation = await geoLocationServices.GetGeoLocationAsync(ip, cancellationToken);

                var userAgent = context.Request.Headers["User-Agent"].FirstOrDefault();

                // Create a new session.
                var sessionId = await Helper.CreateSessionAsync(sessionManager, subject, applicationId, null, null, geoLocation, userAgent, cancellationToken);

                if (sessionId == null)
                {
                    return BadRequest(OpenIdResource.ErrorGeneratingSession);
                }

                // The token subject is the target user's id, the actor is the application's user,
                // and the scopes come from the request.
                var claimsPrincipal = await Helper.GenerateUserClaimsPrincipalAsync(user.Id, sessionId, null, clientId, subject, request.GetScopes(), signInManager.UserManager, handlers, cancellationToken);

                // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                return SignIn(claimsPrincipal, new AuthenticationProperties(), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
            else if (request.IsPasswordGrantType())
            {
                // Password grant. It checks the credentials with lockout counting and, when
                // two-factor is enabled and the client is not remembered, requires an
                // authenticator code or a recovery code. It then creates a session and signs in.
                var userManager = signInManager.UserManager;
                // Sets the scheme on the SignInManager instance received by this action.
                signInManager.AuthenticationScheme = OpenIddictServerAspNetCoreDefaults.AuthenticationScheme;

                // Validate the username/password parameters and ensure the account is not locked out.
                if (username == null)
                {
                    return BadRequest(OpenIdResource.RequiredUsername);
                }

                if (password == null)
                {
                    return BadRequest(OpenIdResource.RequiredPassword);
                }

                // The user is found by email. An unknown email gets the same invalid-credentials
                // answer as a wrong password.
                var user = await userManager.FindByEmailAsync(username);
                if (user == null)
                {
                    return Unauthorized(new OpenIddictResponse
                    {
                        Error = Errors.AccessDenied,
                        ErrorDescription = OpenIdResource.InvalidCredentials
                    });
                }

                // Validate the username/password parameters and ensure the account is not locked out.
                var passwordValidation = await signInManager.CheckPasswordSignInAsync(user, password, lockoutOnFailure: true);

                // With lockoutOnFailure set, a wrong password raises the failure count and can
                // lock the account. An account that is already locked is reported as locked rather
                // than as bad credentials.
                if (passwordValidation.IsLockedOut)
                {
                    return Unauthorized(new OpenIddictResponse
                    {
                        Error = Errors.AccessDenied,
                        ErrorDescription = OpenIdResource.LockedUser
                    });
                }

                // Any other failed result, including a sign-in that is not allowed, is reported as
                // invalid credentials.
                if (!passwordValidation.Succeeded)
                {
                    return Unauthorized(new OpenIddictResponse
                    {
                        Error = Errors.AccessDenied,
                        ErrorDescription = OpenIdResource.InvalidCredentials
                    });
                }

                // The second factor is needed only when two-factor is enabled and the client has
                // not been remembered for two-factor.
                if (await signInManager.IsTwoFactorEnabledAsync(user))
                {
                    if (!await signInManager.IsTwoFactorClientRememberedAsync(user))
                    {
                        // With no authenticator code, a recovery code is tried instead. With
                        // neither, a code_required error asks the client to send one.
                        if (string.IsNullOrEmpty(twoFactorCode))
                        {
                            if (!string.IsNullOrEmpty(twoFactorRecoveryCode))
                            {
                                // validamos el código de recuperación
                                var result = await userManager.RedeemTwoFactorRecoveryCodeAsync(user, twoFactorRecoveryCode);

                                // A recovery code that cannot be redeemed turns the result into a
                                // failure, which is reported below as an invalid code.
                                if (!result.Succeeded)
                                {
                                    passwordValidation = Microsoft.AspNetCore.Identity.SignInResult.Failed;
                                }
                            }
                            else
                            {
                                return Unauthorized(new OpenIddictResponse
                                {
                                    Error = "code_required",
                                    ErrorDescription = OpenIdResource.RequiredTwoFactorCode
                                });
                            }
                        }

                        // If both codes are sent, only the authenticator code is checked, because
                        // the recovery branch runs only when no authenticator code is present.
                        if (!string.IsNullOrEmpty(twoFactorCode))
                        {
                            // validamos el código de dos factores
                            var result = await userManager.VerifyTwoFactorTokenAsync(user, signInManager.Options.Tokens.AuthenticatorTokenProvider, twoFactorCode);

                            // A wrong authenticator code counts as a failed access when the store
                            // supports lockout. For example, if this failure reaches the
                            // configured maximum, the user becomes locked out and the reply is
                            // LockedUser instead of InvalidCode.
                            if (!result)
                            {
                                passwordValidation = Microsoft.AspNetCore.Identity.SignInResult.Failed;

                                // registramos el intento fallido
                                if (userManager.SupportsUserLockout)
                                {
                                    var accessFail = await userManager.AccessFailedAsync(user) ?? IdentityResult.Success;
                                    if (accessFail.Succeeded)
                                    {
                                        if (await userManager.IsLockedOutAsync(user))
                                        {
                                            passwordValidation = Microsoft.AspNetCore.Identity.SignInResult.LockedOut;
                                        }
                                    }
                                }
                            }
                        }

                        // Locked out takes precedence over any other failure.
                        if (passwordValidation.IsLockedOut)
                        {
                            return Unauthorized(new OpenIddictResponse
                            {
                                Error = Errors.AccessDenied,
                                ErrorDescription = OpenIdResource.LockedUser
                            });
                        }
                        else if (!passwordValidation.Succeeded)
                        {
                            // Any remaining failure of the second factor is reported as an invalid
                            // code.
                            return Unauthorized(new OpenIddictResponse
                            {
                                Error = Errors.AccessDenied,
                                ErrorDescription = OpenIdResource.InvalidCode
                            });
                        }
                    }
                }

                // The subject is read through the UserManager, which returns the id of the
                // verified user.
                var subject = await userManager.GetUserIdAsync(user);

                // The client id is checked only after the credentials. A valid password with no
                // client id still gets a 400.
                if (clientId == null) { return BadRequest(OpenIdResource.RequiredClientId); }

                // The application supplies both the actor subject and the session's application
                // id.
                var application = await applicationManager.FindByClientIdAsync(clientId, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplication);
                var applicationUserId = await applicationManager.GetSubjectAsync(application, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationNoUser);
                var applicationId = await applicationManager.GetIdAsync(application, cancellationToken) ?? throw new InvalidOperationException(OpenIdResource.InvalidApplicationId);

                // Obtener ip y user agent del contexto
                var ip = context.Request.Headers["User-Ip"].FirstOrDefault()
                     ?? context.Request.Headers["X-Forwarded-For"].FirstOrDefault()
                     ?? context.Connection.RemoteIpAddress?.ToString();

                // The IP and user agent are collected as in the other branches.
                var geoLocation = await geoLocationServices.GetGeoLocationAsync(ip, cancellationToken);

                var userAgent = context.Request.Headers["User-Agent"].FirstOrDefault();

                // Create a new session.
                var sessionId = await Helper.CreateSessionAsync(sessionManager, subject, applicationId, null, null, geoLocation, userAgent, cancellationToken);

                // A missing session id here is answered with a 500 problem response.
                if (sessionId == null)
                {
                    return Problem(OpenIdResource.ErrorGeneratingSession, statusCode: StatusCodes.Status500InternalServerError);
                }

                // This overload takes the user already loaded, so no second lookup is made. The
                // actor is the application's user.
                var principal = await Helper.GenerateUserClaimsPrincipalAsync(subject, sessionId, null, clientId, applicationUserId, request.GetScopes(), user, handlers, cancellationToken);

                // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                return SignIn(principal, new AuthenticationProperties(), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            // Grant types not handled above end in an exception rather than an OAuth error
            // response.
            throw new InvalidOperationException(OpenIdResource.InvalidGrantType);
        }

        /// <summary>
        /// Returns claims about the user named by the access token. It always includes sub, adds
        /// account and profile fields only when the caller holds the matching global permissions,
        /// and lets every user-info handler add more claims.
        /// </summary>
        [Authorize]
        [HttpGet("oidc/userinfo", Name = "UserInfo")]
        [ProducesResponseType(200)]
        [SwaggerOperation("Información de usuario", "Obtiene la información del usuario")]
        public async Task<ActionResult<UserInfoResponse>> UserInfo(
                HttpContext context,
                [FromServices] IEnumerable<IUserInfoEventHandler<TUser>> handlers,
                [FromServices] IServicioUsers<TUser> servicioUsers,
                [FromServices] IServicioUserProfiles<TUser> servicioUserProfiles,
                CancellationToken cancellationToken)
        {
            // Retrieve the user id stored in the access token.
            // If it can't be extracted, challenge the request.
            var userId = context.GetUserId();
            if (userId == null)
            {
                // A token with no user id is challenged with invalid_token through the OpenIddict
                // server scheme.
                return Challenge(
                    authenticationSchemes: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme,
                    properties: new AuthenticationProperties(new Dictionary<string, string>
                    {
                        [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.InvalidToken,
                        [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = OpenIdResource.InvalidToken
                    }));
            }

            // Look up the user account in the database.
            var user = await servicioUsers.GetUserAsync(userId, cancellationToken);
            // A user id that no longer exists is answered with the same invalid_token challenge.
            if (user == null)
            {
                return Challenge(
                    authenticationSchemes: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme,
                    properties: new AuthenticationProperties(new Dictionary<string, string>
                    {
                        [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.InvalidToken,
                        [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = OpenIdResource.InvalidToken
                    }));
            }

            var result = new UserInfoResponse();

            // The subject is always included, whatever the caller's permissions.
            result.Info["sub"] = user.Id;

            // permisos
            var permisos = context.GetPermisos();

            // Si tiene permisos para ver usuarios
            if (permisos.HayPermisoGlobal("yo.identity.usuarios.view"))
            {
                // Name, email and phone are added only when the caller holds the global users-view
                // permission and the value is non-null.
                if (user.UserName is { } name)
                {
                    result.Info["name"] = name;
                }
                if (user.Email is { } email)
                {
                    result.Info["email"] = email;
                    // The verified flags are written only next to an address that exists.
                    result.Info["email_verified"] = user.EmailConfirmed;
                }
                if (user.PhoneNumber is { } phoneNumber)
                {
                    result.Info["phone_number"] = phoneNumber;
                    result.Info["phone_number_verified"] = user.PhoneNumberConfirmed;
                }
            }

            // Si tiene permisos para ver perfiles
            if (permisos.HayPermisoGlobal("yo.identity.perfiles.view"))
            {
                // name
                var userProfile = await servicioUserProfiles.GetUserProfiles().FirstOrDefaultAsync(p => p.UserId == userId, cancellationToken);

                // With the global profiles-view permission, the profile name, when present,
                // becomes preferred_username.
                if (userProfile?.Name is { } name)
                {
                    result.Info["preferred_username"] = name;
                }
            }

            // invoke handlers
            foreach (var handler in handlers)
            {
                // Handlers run in order over the same dictionary, so a later handler can add
                // entries or overwrite earlier ones, including sub.
                await handler.PopulateClaimsAsync(result.Info, user, cancellationToken);
            }

            // Devolvemos el usuario
            return Ok(result);
        }
    }
}
