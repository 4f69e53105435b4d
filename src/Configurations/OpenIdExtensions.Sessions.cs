using System.Collections.Immutable;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.OData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using Dalrazo.OpenId.Abstractions;
using Dalrazo.OpenId.Abstractions.Descriptors;
using Dalrazo.OpenId.Abstractions.Handlers;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Conventions;
using Dalrazo.OData.Configuraciones;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static OpenIddict.Server.OpenIddictServerHandlerFilters;

namespace Dalrazo.OpenId.Configurations;
/// <summary>
/// Proporciona métodos de extensión para configurar OpenIddict y manejar flujos de autenticación personalizados.
/// </summary>
public static partial class OpenIdExtensions
{
    /// <summary>
    /// Convierte las redirecciones HTTP 302 en respuestas JSON,
    /// lo que permite a las aplicaciones cliente manejar las redirecciones mediante código JavaScript.
    /// </summary>
    private static IApplicationBuilder ConvertRedirectsToJson(
        this IApplicationBuilder builder, RedirectionOptions options)
        => builder.Use(async (context, next) =>
        {
            // The check runs in OnStarting because the status and Location header are only final
            // once the rest of the pipeline has set them; checking before next would see an empty
            // response.
            context.Response.OnStarting(state =>
            {
                var httpContext = (HttpContext)state;
                // Only 302 responses to paths registered in options.Paths are rewritten; any other
                // redirect and any request without a path value passes through unchanged.
                if (httpContext.Response.StatusCode is 302 &&
                    httpContext.Response.Headers.TryGetValue(HeaderNames.Location, out var location) &&
                    httpContext.Request.Path.HasValue &&
                    options.Paths.TryGetValue(httpContext.Request.Path.Value, out PathDelegate? path))
                {
                    // The status becomes 200 so browser fetch calls receive the JSON body instead
                    // of silently following the redirect.
                    httpContext.Response.StatusCode = StatusCodes.Status200OK;
                    // The path delegate receives the original Location value and decides the JSON
                    // shape sent to the client.
                    var json = JsonSerializer.Serialize(
                        path(location.ToString()), options.JsonSerializerOptions);
                    httpContext.Response.Headers.Append(HeaderNames.ContentType, "application/json");
                    // The write task is returned, so OnStarting completes only after the body is
                    // written.
                    return httpContext.Response.WriteAsync(json);
                }
                return Task.CompletedTask;
            }, context);
            // The callback is registered before next runs so it fires for whatever response the
            // later middleware produces.
            await next(context);
        });

    /// <summary>
    /// extensión que permite configurar la sesión antes de la firma del compromiso de autorización
    /// </summary>
    /// <param name="builder">autorizador de OpenId</param>
    /// <returns>autorizador de OpenId</returns>
    public static OpenIddictServerBuilder AddSessions(
        this OpenIddictServerBuilder builder)
    {
        //creador del token de generacion de descriptor de datos activos a invocar en la creadion del token
        builder.RemoveEventHandler(OpenIddictServerHandlers.Protection.CreateTokenEntry.Descriptor);
        // The replacement handler takes the removed handler's order, so it runs at the same point
        // in the token generation pipeline.
        builder.AddEventHandler<OpenIddictServerEvents.GenerateTokenContext>(descriptor =>
        {
            descriptor.UseScopedHandler<CustomCreateTokenEntry>();
            // These filters restrict the replacement to requests where token storage is active and
            // a token entry is being created.
            descriptor.AddFilter<RequireDegradedModeDisabled>();
            descriptor.AddFilter<RequireTokenStorageEnabled>();
            descriptor.AddFilter<RequireTokenEntryCreated>();
            descriptor.SetOrder(OpenIddictServerHandlers.Protection.CreateTokenEntry.Descriptor.Order);
        });
        //procesador de token de generacion de descriptor de datos activos a invocar en la creadion del token
        builder.RemoveEventHandler(OpenIddictServerHandlers.AttachAuthorization.Descriptor);
        // The replacement for authorization attachment keeps the built-in order and runs only when
        // authorization storage is enabled and degraded mode is off.
        builder.AddEventHandler<OpenIddictServerEvents.ProcessSignInContext>(descriptor =>
        {
            descriptor.UseScopedHandler<CustomAttachAuthorization>();
            descriptor.AddFilter<RequireDegradedModeDisabled>();
            descriptor.AddFilter<RequireAuthorizationStorageEnabled>();
            descriptor.SetOrder(OpenIddictServerHandlers.AttachAuthorization.Descriptor.Order);
        });
        return builder;
    }

    public static OpenIddictServerBuilder AllowSigninInRedirection(
        this OpenIddictServerBuilder builder)
    {
        // The default token response handler for sign-in is swapped for a custom one, restricted
        // to token requests and kept at the same order.
        builder.RemoveEventHandler(OpenIddictServerHandlers.Exchange.
            ApplyTokenResponse<OpenIddictServerEvents.ProcessSignInContext>.Descriptor);
        builder.AddEventHandler<OpenIddictServerEvents.ProcessSignInContext>(descriptor =>
        {
            descriptor.UseScopedHandler<CustomApplyTokenResponse>();
            descriptor.AddFilter<RequireTokenRequest>();
            descriptor.SetOrder(OpenIddictServerHandlers.Exchange.
                ApplyTokenResponse<OpenIddictServerEvents.ProcessSignInContext>.Descriptor.Order);
        });
        return builder;
    }

    /// <summary>
    /// Genera el flujo de inicio de sesión OpenId mediante la redirección a travez del challenge del integrador
    /// </summary>
    /// <param name="provider">integrador</param>
    /// <param name="state">dato de estado serializado</param>
    /// <param name="scope">datos serializados del alcance</param>
    /// <param name="parameters">parametros de consulta</param>
    /// <returns>propiedades de autenticación</returns>
    public static AuthenticationProperties HandleOpenIdLogin(
        string provider, string state, string scope,
        IDictionary<string, object?>? parameters = null)
    {
        // State and scope are kept in the authentication properties under fixed keys so the
        // callback can read them back after the external provider returns; null values become
        // empty strings.
        var properties = new AuthenticationProperties(new Dictionary<string, string?>
        {
            ["callback.state"] = state ?? string.Empty,
            ["callback.scope"] = scope ?? string.Empty
        });
        // Extra parameters go into Parameters, not Items, so they are never serialized into the
        // properties payload.
        if (parameters is not null)
            foreach (var item in parameters)
                properties.Parameters.Add(item!);
        return properties;
    }

    /// <summary>
    /// Genera un reclamo principal para un usuario autenticado, incluyendo reclamos personalizados
    /// y el uso de un servicio de usuario específico.
    /// Este método se invoca durante el flujo de autenticación de OpenId.
    /// El generador de ticket se asegurará de que los reclamos se transfieran al ticket resultante
    /// y se persistan en la cookie de autenticación. Puede cambiarlos según sea necesario,
    /// ya sea agregando o eliminando elementos, siempre que el identificador asociado con el
    /// usuario autenticado siga estando presente.
    /// </summary>
    /// <param name="userId">Identificador del usuario autenticado.</param>
    /// <param name="clientId">Identificador del cliente.</param>
    /// <returns>El reclamo principal.</returns>
    private static async ValueTask<ClaimsPrincipal> GenerateUserClaimsPrincipalAsync<TUser> (IServiceProvider services,string userId, string sessionId,
        string clientId, ImmutableArray<string> scopes,
        IEnumerable<ISignInEventHandler<TUser>> handlers) where TUser : class
    {
        var userManager = services.GetRequiredService<UserManager<TUser>>();
        // An unknown user id stops the sign-in with an exception instead of producing a principal
        // without user data.
        var user = await userManager.FindByIdAsync(userId) ?? throw new InvalidOperationException("Invalid user.");
        return await GenerateUserClaimsPrincipalAsync(userId, sessionId, clientId,
            scopes, user, userManager, handlers
        );
    }
    /// <summary>
    /// Genera un reclamo principal para un usuario autenticado, incluyendo reclamos personalizados
    /// y el uso de un servicio de usuario específico.
    /// Este método se invoca durante el flujo de autenticación de OpenId.
    /// El generador de ticket se asegurará de que los reclamos se transfieran al ticket resultante
    /// y se persistan en la cookie de autenticación. Puede cambiarlos según sea necesario,
    /// ya sea agregando o eliminando elementos, siempre que el identificador asociado con el
    /// usuario autenticado siga estando presente.
    /// </summary>
    /// <param name="user">Usuario autenticado.</param>
    /// <param name="clientId">Identificador del cliente.</param>
    /// <returns>El reclamo principal.</returns>
    private static async ValueTask<ClaimsPrincipal> GenerateUserClaimsPrincipalAsync<TUser>(string userId, string sessionId,
        string clientId, ImmutableArray<string> scopes,
        TUser user, UserManager<TUser> userManager,
        IEnumerable<ISignInEventHandler<TUser>> handlers) where TUser : class
    {
        // Subject and session id are set before everything else; GetDestinations always sends both
        // to the access and identity tokens.
        var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType);
        identity.SetClaim(Claims.Subject, userId);
        identity.SetClaim(Claims.SessionId, sessionId);

        // Name and PreferredUsername both take the user name. Each value is read again from the
        // user manager rather than cached.
        identity.SetClaim(Claims.Email, await userManager.GetEmailAsync(user))
            .SetClaim(Claims.Name, await userManager.GetUserNameAsync(user))
            .SetClaim(Claims.PreferredUsername, await userManager.GetUserNameAsync(user))
            .SetClaims(Claims.Role, [.. await userManager.GetRolesAsync(user)])
            .SetScopes(scopes)
            .SetDestinations(GetDestinations);

        // Handlers run after destinations are set. Claims they add receive no destinations from
        // this method.
        foreach (var handler in handlers) await handler.PopulateClaimsIdentityAsync(identity, user, clientId);
        return new ClaimsPrincipal(identity);
    }
    /// <summary>
    /// Obtiene los destinos para un reclamo basado en su tipo y los scopes solicitados.
    /// </summary>
    /// <param name="claim">El reclamo.</param>
    /// <returns>Una lista de destinos.</returns>
    private static IEnumerable<string> GetDestinations(Claim claim)
    {

        // Profile, email and role claims go into both tokens only when the matching scope was
        // granted; otherwise they fall through to the access token only.
        switch (claim.Type)
        {
            case Claims.Subject:
            case Claims.SessionId:
                yield return Destinations.AccessToken;
                yield return Destinations.IdentityToken;
                yield break;

            // Without the profile scope the break leads to the final access token destination, so
            // the name still reaches the access token.
            case Claims.Name or Claims.PreferredUsername:
                if (claim.Subject?.HasScope(Scopes.Profile) is true)
                {
                    yield return Destinations.AccessToken;
                    yield return Destinations.IdentityToken;
                    yield break;
                }
                break;

            case Claims.Email:
                if (claim.Subject?.HasScope(Scopes.Email) is true)
                {
                    yield return Destinations.AccessToken;
                    yield return Destinations.IdentityToken;
                    yield break;
                }
                break;

            case Claims.Role:
                if (claim.Subject?.HasScope(Scopes.Roles) is true)
                {
                    yield return Destinations.AccessToken;
                    yield return Destinations.IdentityToken;
                    yield break;
                }

                break;

            // Never include the security stamp in the access and identity tokens, as it's a secret value.
            case "AspNet.Identity.SecurityStamp": yield break;
        }
        // Any claim type not listed above, and any scoped claim without its scope, ends up in the
        // access token only.
        yield return Destinations.AccessToken;
    }
    /// <summary>
    /// Crea una nueva sesion en el servidor y retorna su identificador
    /// </summary>
    /// <param name="manager">administrador de sesiones</param>
    /// <param name="subject">seccion related</param>
    /// <param name="applicationId">id del cliente</param>
    /// <param name="providerName">nombre del proveedor OpenId</param>
    /// <param name="providerSessionId">id de la sesion en el proveedor</param>
    /// <param name="token">proevedor</param>
    /// <returns>id de la sesion</returns>
    /// <exception cref="InvalidOperationException">error de identificacion de la sesion</exception>
    private static async ValueTask<string> CreateSessionAsync(this IOpenIdSessionManager manager, string subject, string? applicationId,
        string? providerName, string? providerSessionId, CancellationToken token)
    {
        // A provider name is stored only together with a provider session id, so a session never
        // records a provider without a session to match it.
        var descriptor = new OpenIdSessionDescriptor()
        {
            Subject = subject,
            ProviderName = providerSessionId is null ? null : providerName,
            ProviderSessionId = providerSessionId,
            Status = Statuses.Valid,
            CreationDate = DateTimeOffset.UtcNow,
            ApplicationId = applicationId
        };
        var session = await manager.CreateAsync(descriptor, token);

        // A session whose id cannot be read back counts as a failure, because callers need the id
        // for the session_id claim.
        return (await manager.GetIdAsync(session, token)) ?? throw new
            InvalidOperationException("Error generating session");
    }

    /// <summary>
    /// Maneja el cierre de sesión a través de OpenID Connect.
    /// </summary>
    /// <param name="context">Contexto de la solicitud HTTP.</param>
    /// <param name="session">Descriptor de la sesión a finalizar.</param>
    /// <param name="tokenManager">Gestor de tokens OpenID.</param>
    /// <param name="sessionManager">Gestor de sesiones OpenID.</param>
    /// <param name="applicationManager">Gestor de aplicaciones OpenID.</param>
    /// <param name="dispatcher">Despachador del servidor OpenID.</param>
    /// <param name="options">Opciones de configuración del servidor OpenID.</param>
    /// <param name="logger">Servicio de registro para logging.</param>
    private static async ValueTask OIDCLogoutAsync(this HttpContext context, object session,
        IOpenIdTokenManager tokenManager, IOpenIdSessionManager sessionManager,
        IOpenIdApplicationManager applicationManager,
        IOpenIddictServerDispatcher dispatcher, OpenIddictServerOptions options, ILogger logger)
    {

        var applicationIds = new HashSet<string>();
        // The session is revoked before its tokens, so it is already closed even if revoking a
        // token or notifying a client throws later.
        await sessionManager.TryRevokeAsync(session);

        var subject = await sessionManager.GetSubjectAsync(session);
        var sessionId = await sessionManager.GetIdAsync(session);

        // Revoca los tokens asociados a esta sesión (autorización).
        if (sessionId != null)
        {
            // Tokens are only found through the session id; a session without an id revokes no
            // tokens and notifies no application.
            await foreach (var token in tokenManager.FindBySessionIdAsync(sessionId))
            {
                var application = await tokenManager.GetApplicationIdAsync(token);
                // The HashSet means an application with several tokens in this session is notified
                // only once.
                if (application != null)
                    applicationIds.Add(application);

                await tokenManager.TryRevokeAsync(token);
            }
        }

        // Avisa a las apps afectadas solo si están en la lista de identificadores.
        foreach (var applicationId in applicationIds)
        {
            // An application id with no application stops the whole logout loop, and any
            // applications not yet notified are skipped.
            var application = await applicationManager.FindByIdAsync(applicationId) ??
                throw new InvalidOperationException(Resources.ID0017);

            var clientId = await applicationManager.GetClientIdAsync(application);
            // The logout token is built before the session requirement check, so it is created
            // even when the check then throws.
            var logoutToken = await GenerateLogoutTokenAsync(context, subject, sessionId, clientId, dispatcher, applicationManager, logger, options);

            // Si la aplicación exige el identificador de sesión y no existe, se rechaza el cierre
            if (await applicationManager.GetBackchannelLogoutSessionRequiredAsync(application) &&
                sessionId is null)
            {
                // Because sessionId was not null in order to fill applicationIds, this branch
                // cannot be reached with the current flow.
                throw new InvalidOperationException(Resources.ID0017);
            }

            List<Task> tasks = [];
            // Por página de cierre de sesión de canal posterior, se envía de forma asíncrona una solicitud de publicación y se realiza en paralelo cuando se soportan múltiples clientes por 'session_id/'
            foreach (var backchannelLogoutUri in await applicationManager.GetBackchannelLogoutUrisAsync(application))
            {
                // Each backchannel URI for one application is posted in parallel; applications
                // themselves are handled one after another.
                tasks.Add(Task.Run(async () =>
                {
                    using var httpClient = new HttpClient();

                    try
                    {
                        // Hace la solicitud POST a la ur de cierre configurada del cliente con un token de cierre en su cuerpo
                        var response = await httpClient.PostAsync(backchannelLogoutUri, new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            { "logout_token", logoutToken }
                        }));

                        // Si no hay satisfactoria, se registra la falla en la bitacora

                        if (!response.IsSuccessStatusCode)
                        {
                            // A non-success reply is only logged and does not fail the logout; a
                            // transport exception from PostAsync is logged the same way.
                            logger.LogWarning($"Backchannel logout failed for application {applicationId}: ({response.StatusCode}) {await response.Content.ReadAsStringAsync()}");
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        logger.LogWarning(ex, $"Backchannel logout failed for application {applicationId}: {ex.Message}");
                    }
                }));

            }
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// proporciona rutinas para deshabilitar la gestion de los datos del servidor
    /// </summary>
    /// <param name="services">proveedor de servicios</param>
    /// <returns>proveedor de servicios</returns>
    public static IServiceCollection DisableOpenIdManagement(this IServiceCollection services)
    {
        // The convention is registered as a singleton so the OData options configurator can
        // resolve it when the OData options are built.
        services.AddSingleton<OpenIdEnableConvention>();
        services.AddSingleton<IConfigureOptions<ODataOptions>, ConfiguradorODataOptionsConvention<OpenIdEnableConvention>>();
        ConfigureOpenIdApiEndpoints(services, setupAction =>
        {
            // All three management API groups are turned off together; this method offers no way
            // to keep just one of them.
            setupAction.DisableApplicationManagement = true;
            setupAction.DisableScopeManagement = true;
            setupAction.DisableSessionManagement = true;
        });
        return services;
    }
}
