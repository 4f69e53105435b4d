/*
 * Handles an application-updated event like the creation listener, but first queries for each
 * scope. For a non-autonomous or owned non-autonomous application, it makes sure the event's user
 * holds the users-view and profiles-view scopes, creating only the ones missing. Updates to other
 * application types leave scopes untouched. Nothing is removed when an application changes away
 * from those types.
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
public class InicializadorDeAlcancesDeApplicationUpdated<TUser>(IBrokerEventosInternos brokerEventos, IServiceProvider servicios, IServicioLogs logs)
    : BaseEventListener<EventoApplicationUpdated>(brokerEventos, servicios, logs)
    where TUser : User<TUser>
{
    protected override async Task ExecuteAsync(EventoRecibido<EventoApplicationUpdated> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var evento = eventoRecibido.Contenido;
        if (evento.ApplicationType == ApplicationType.NonAutonomous || evento.ApplicationType == ApplicationType.OwnedNonAutonomous)
        {
            var servicioUserScopes = serviceProvider.GetRequiredService<IServicioUserScopes<TUser>>();
            // Only a scope with a null entity id counts as a match. A grant tied to a particular
            // entity therefore does not stop the general one from being created.
            if (!await servicioUserScopes.GetUserScopes()
                                         .AnyAsync(s => s.UserId == evento.UserId && s.ScopeId == "yo.identity.usuarios.view" && s.EntityId == null, cancellationToken).ConfigureAwait(false))
            {
                await servicioUserScopes.CreateUserScopeAsync(new UserScope<TUser>
                {
                    ScopeId = $"yo.identity.usuarios.view",
                    UserId = evento.UserId,
                }, cancellationToken).ConfigureAwait(false);
            }
            // The same check for the profiles scope is done independently. A user who already has
            // the users scope still gets this one if it is missing.
            if (!await servicioUserScopes.GetUserScopes()
                                         .AnyAsync(s => s.UserId == evento.UserId && s.ScopeId == "yo.identity.perfiles.view" && s.EntityId == null, cancellationToken).ConfigureAwait(false))
            {
                await servicioUserScopes.CreateUserScopeAsync(new UserScope<TUser>
                {
                    ScopeId = $"yo.identity.perfiles.view",
                    UserId = evento.UserId,
                }, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
