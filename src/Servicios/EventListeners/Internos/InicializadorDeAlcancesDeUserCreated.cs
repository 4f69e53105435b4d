/*
 * When a user is created, grants that user the yo.identity and yo.oidc scopes, unless the user
 * carries an unscoped application claim.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Dalrazo.Eventos;
using Dalrazo.Eventos.Servicios.EventListeners.Internos;
using Dalrazo.Identity.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.OpenId.Servicios.EventListeners.Internos;
public class InicializadorDeAlcancesDeUserCreated<TUser>(IBrokerEventosInternos brokerEventos, IServiceProvider servicios, IServicioLogs logs)
    : BaseEventListener<EventoUserCreated>(brokerEventos, servicios, logs)
    where TUser : User<TUser>
{
    protected override async Task ExecuteAsync(EventoRecibido<EventoUserCreated> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var evento = eventoRecibido.Contenido;
        // The lookup by id yields false when no user has that id. It also yields false when the
        // user has a claim of type application whose entity set and entity id are both null. For
        // example, an application claim with an entity id set does not block the grant.
        if (await serviceProvider.GetRequiredService<IServicioUsers<TUser>>().GetUsers()
                                 .AnyAsync(u => u.Id == evento.Id && !u.Claims.Any(c => c.ClaimType == "application" && c.EntitySet == null && c.EntityId == null), cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            var servicioUserScopes = serviceProvider.GetRequiredService<IServicioUserScopes<TUser>>();
            // Both scopes are created in order, without checking whether either already exists.
            await servicioUserScopes.CreateUserScopeAsync(new UserScope<TUser>
            {
                ScopeId = $"yo.identity",
                UserId = evento.Id,
            }, cancellationToken).ConfigureAwait(false);
            await servicioUserScopes.CreateUserScopeAsync(new UserScope<TUser>
            {
                ScopeId = $"yo.oidc",
                UserId = evento.Id,
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
