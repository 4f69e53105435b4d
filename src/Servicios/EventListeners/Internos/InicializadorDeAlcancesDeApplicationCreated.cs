/*
 * Reacts to an application-created event: when the new application is non-autonomous or owned
 * non-autonomous, it grants the event's user two view scopes through the user-scopes service, one
 * for users and one for profiles. Any other application type is ignored.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Dalrazo.Eventos;
using Dalrazo.Eventos.Servicios.EventListeners.Internos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Eventos;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Servicios.EventListeners.Internos;
public class InicializadorDeAlcancesDeApplicationCreated<TUser>(IBrokerEventosInternos brokerEventos, IServiceProvider servicios, IServicioLogs logs)
    : BaseEventListener<EventoApplicationCreated>(brokerEventos, servicios, logs)
    where TUser : User<TUser>
{
    /// <summary>
    /// Resolves the scopes service from the provider handed to this call, and passes the
    /// cancellation token to both creations.
    /// </summary>
    protected override async Task ExecuteAsync(EventoRecibido<EventoApplicationCreated> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var evento = eventoRecibido.Contenido;
        if (evento.ApplicationType == ApplicationType.NonAutonomous || evento.ApplicationType == ApplicationType.OwnedNonAutonomous)
        {
            var servicioUserScopes = serviceProvider.GetRequiredService<IServicioUserScopes<TUser>>();
            // Scopes are created without first checking for existing ones, unlike the update
            // listener. The two awaits run in order, so a failure on the first skips the second.
            await servicioUserScopes.CreateUserScopeAsync(new UserScope<TUser>
            {
                ScopeId = $"yo.identity.usuarios.view",
                UserId = evento.UserId,
            }, cancellationToken)
                                       .ConfigureAwait(false);
            await servicioUserScopes.CreateUserScopeAsync(new UserScope<TUser>
            {
                ScopeId = $"yo.identity.perfiles.view",
                UserId = evento.UserId,
            }, cancellationToken)
                                       .ConfigureAwait(false);
        }
    }
}
