using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using Dalrazo.Eventos;
using Dalrazo.Eventos.Servicios.EventListeners.Internos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Eventos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.Recursos;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static OpenIddict.Server.OpenIddictServerEvents;
using Resources = Dalrazo.OpenId.OpenIddict.Abstractions.Resources;
using Task = System.Threading.Tasks.Task;

namespace Dalrazo.OpenId.Servicios.EventListeners.Internos;

/// <summary>
/// Event listener que maneja todos los eventos relacionados con la
/// coordinación entre proveedores de identidad. Para el funcionamiento
/// de esta coordinación, la aplicación consumidora debe ser tipo
/// <see cref="ApplicationType.NonAutonomous"/> (validada por el cliente externo)
/// o tipo <see cref="ApplicationType.OwnedNonAutonomous"/> (validada
/// por el proveedor).
/// </summary>
/// <typeparam name="TUser">Tipo de usuario</typeparam>
public class CoordinadorDeBackchannelLogout<TUser> : BaseEventListener<EventoSessionClosed>
    where TUser : User<TUser>
{
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="brokerEventos">Broker de eventos</param>
    /// <param name="servicios">Servicios para resolución de dependencias</param>
    /// <param name="logs">Servicio de logs</param>
    public CoordinadorDeBackchannelLogout(IBrokerEventosInternos brokerEventos, IServiceProvider servicios, IServicioLogs logs)
        : base(brokerEventos, servicios, logs)
    { }


    /// <summary>
    /// Procesa el evento que recibe como parámetro y, eventualmente, publica
    /// nuevos eventos para que los reciban los listeners registrados
    /// </summary>
    /// <param name="eventoRecibido">Evento recibido</param>
    /// <param name="serviceProvider">Proveedor de servicios</param>
    /// <param name="cancellationToken">Cancellation token</param>
    protected override async Task ExecuteAsync(EventoRecibido<EventoSessionClosed> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        // A missing session id or a failed post affects only that application or URI; any other
        // exception ends processing for every remaining application and is handed to
        // CreaYRegistraExcepcionDeServicio instead of propagating to the broker.
        try
        {
            // Obtiene el evento recibido
            var evento = eventoRecibido.Contenido;
            // Obtiene el servicio de usuarios
            var usersService = serviceProvider.GetRequiredService<IServicioUsers<TUser>>();
            // Obtiene el servicio de aplicaciones
            var applicationManager = serviceProvider.GetRequiredService<IOpenIdApplicationManager>();
            // Obtiene el logger
            var logger = serviceProvider.GetRequiredService<ILogger<CoordinadorDeBackchannelLogout<TUser>>>();
            // Obtiene el dispatcher
            var dispatcher = serviceProvider.GetRequiredService<IOpenIddictServerDispatcher>();
            // Obtiene las opciones
            var options = serviceProvider.GetRequiredService<IOptions<OpenIddictServerOptions>>();
            // Obtiene el userid y el id de sesión
            string? subject = evento.UserId;
            // A null subject or session id is allowed here; the matching claim is simply left out
            // of the logout token.
            string? sessionId = evento.Id;
            // Recorre las aplicaciones
            await foreach (var application in applicationManager.ListAsync())
            {
                // Obtiene el tipo de aplicación
                var applicationType = Enum.TryParse<ApplicationType>(await applicationManager.GetApplicationTypeAsync(application), true, out var _applicationType) ? _applicationType : default(ApplicationType?);
                // Si no es autónoma envía el logout
                if (applicationType == ApplicationType.NonAutonomous || applicationType == ApplicationType.OwnedNonAutonomous)
                {
                    // Obtiene el identificador de la aplicación
                    string? applicationId = await applicationManager.GetIdAsync(application);
                    // Obtiene el client id
                    string? clientId = await applicationManager.GetClientIdAsync(application);
                    // Genera el token
                    var logoutToken = await GenerateBackchannelLogoutTokenAsync(subject, sessionId, clientId, dispatcher, applicationManager, logger, options.Value);
                    // Verifica si es requerida la información de la sesión
                    if ((await applicationManager.GetBackchannelLogoutSessionRequiredAsync(application)) && sessionId == null)
                    {
                        // The check runs after the token is generated, so a missing session id
                        // still costs one token generation before this application is skipped;
                        // applications later in the listing still get their logout.
                        this.CreaYRegistraExcepcionDeServicio(new InvalidOperationException(Resources.ID0017));
                        continue;
                    }
                    // All URIs of one application are posted in parallel, and the next application
                    // waits until every post of this one has finished.
                    var tasks = new List<Task>();
                    // Recorre los backchannel logout uris para mandar la petición de logout
                    foreach (string backchannelLogoutUri in await applicationManager.GetBackchannelLogoutUrisAsync(application))
                    {
                        // Inicia la tarea
                        tasks.Add(Task.Run(async () =>
                        {
                            // Construye el httpclient
                            using var httpClient = new HttpClient();
                            // Arma los paramétros
                            var content = new FormUrlEncodedContent(new Dictionary<string, string>
                            {
                                ["logout_token"] = logoutToken
                            });
                            try
                            {
                                // Envía el backchannel request
                                var response = await httpClient.PostAsync(backchannelLogoutUri, content);
                                // Si hubo un error en la respuesta
                                if (!response.IsSuccessStatusCode)
                                {
                                    // A non-success status is only logged and does not stop delivery
                                    // to other URIs; a transport exception thrown by PostAsync is
                                    // logged the same way.
                                    logger.LogWarning($"Backchannel logout failed for application {applicationId}: ({response.StatusCode}) {await response.Content.ReadAsStringAsync()}");
                                }
                            }
                            catch (HttpRequestException ex)
                            {
                                logger.LogWarning(ex, $"Backchannel logout failed for application {applicationId}: {ex.Message}");
                            }
                        }));
                    }
                    // Espera a que todas las tareas se completen
                    await Task.WhenAll(tasks);
                }
            }
        }
        catch (Exception e)
        {
            // Crea la excepción a partir de otra con más contexto y, eventualmente, publica un evento de excepción
            this.CreaYRegistraExcepcionDeServicio(e);
        }
    }


    /// <summary>
    /// Genera el backchannel token correspondiente.
    /// </summary>
    /// <param name="subject">Sujeto</param>
    /// <param name="sessionId">Session Id</param>
    /// <param name="clientId">Client Id</param>
    /// <param name="dispatcher">Dispatcher</param>
    /// <param name="applicationManager">Application manager</param>
    /// <param name="logger">Logger</param>
    /// <param name="options">Options</param>
    /// <returns>Token de logout</returns>
    private static async ValueTask<string> GenerateBackchannelLogoutTokenAsync(string? subject, string? sessionId, string? clientId, IOpenIddictServerDispatcher dispatcher, IOpenIdApplicationManager? applicationManager, ILogger logger, OpenIddictServerOptions options)
    {
        // Construye el claims principal
        var principal = new ClaimsPrincipal(new ClaimsIdentity());
        // Agrega el subject
        if (subject != null)
        {
            // Only sub and sid identify whose session ended; a token with neither still reaches
            // the client but names no user or session.
            principal.AddClaim("sub", subject);
        }
        // Agrega el sid
        if (sessionId != null)
        {
            // Clients that require session details depend on this claim, which is why a null
            // session id is rejected earlier for them.
            principal.AddClaim("sid", sessionId);
        }
        // Agrega el claim de evento para indicarle al cliente que es un backchannel logout
        principal.AddClaim("events", """{"http://schemas.openid.net/event/backchannel-logout":{ }}""", "JSON");
        // Establece la creación
        principal.SetCreationDate(DateTimeOffset.UtcNow);
        // Asigna el tiempo de vida
        var lifetime = principal.GetIdentityTokenLifetime();
        // The per-application lifetime is looked up only when the principal carries none, degraded
        // mode is off and a client id is known; otherwise the server-wide identity token lifetime
        // applies.
        if (lifetime is null && !options.EnableDegradedMode && !string.IsNullOrEmpty(clientId))
        {
            if (applicationManager is null)
            {
                // Without a manager the per-application lookup cannot run, so this fails rather
                // than silently using the server default.
                throw new InvalidOperationException(Resources.ID0016);
            }

            // The client id came from an application just listed, so a failed lookup here means
            // the store changed between the two reads.
            var application = await applicationManager.FindByClientIdAsync(clientId) ??
                throw new InvalidOperationException(Resources.ID0017);

            var settings = await applicationManager.GetSettingsAsync(application);

            // A setting that is missing or not parseable under invariant culture is ignored,
            // leaving the server default to apply below.
            if (settings.TryGetValue("tkn_lft:idt", out var value) &&
                TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var parsedLifetime))
            {
                lifetime = parsedLifetime;
            }
        }
        // If both sources are null the token carries no expiration date at all.
        lifetime ??= options.IdentityTokenLifetime;

        // Asigna el tiempo de vida final
        if (lifetime.HasValue)
        {
            // For example, a creation time of 10:00:00 UTC and a lifetime of 00:20:00 give an
            // expiration of 10:20:00 UTC.
            principal.SetExpirationDate(principal.GetCreationDate() + lifetime.Value);
        }

        // Asigna el emisor
        principal.SetClaim("oi_iss", options.Issuer?.AbsoluteUri);

        // Si se envío un id de cliente
        if (!string.IsNullOrEmpty(clientId))
        {
            // Asigna las audiencies correspondientes
            principal.SetAudiences(clientId);
            // Inicia el par azp-clientid
            principal.SetClaim(Claims.AuthorizedParty, clientId);
        }

        // Instancia el contexto de generación del token
        var transaction = new OpenIddictServerTransaction { Options = options, Logger = logger };
        // The token is generated as a JWT identity token with no token entry and no persisted
        // payload, so nothing is stored server-side for it; ClientId stays null while the audience
        // and azp claims carry the client id.
        var notification = new GenerateTokenContext(transaction)
        {
            ClientId = null,
            CreateTokenEntry = false,
            IsReferenceToken = false,
            PersistTokenPayload = false,
            Principal = principal,
            TokenFormat = "urn:openiddict:params:oauth:token-format:jwt",
            TokenType = "urn:ietf:params:oauth:token-type:id_token"
        };

        // Genera el token
        await dispatcher.DispatchAsync(notification);
        // Revisa que el token se haya generado correctamente
        var token = notification.Token ?? throw new InvalidOperationException(OpenIdResource.FailedLogoutTokenGeneration);
        // The same token string is reused for every logout URI of the application.
        return token;
    }

}
