/*
 * Row filter for scopes. It narrows a scope query to the identifiers the current user holds,
 * either directly or through any role, using the database broker of the current request.
 */
using AutoMapper.AspNet.OData.Filters;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.OpenId.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro de filas de alcances: el usuario solo ve los alcances que tiene, propios o de sus roles.
/// </summary>
public class FiltroScopes<TUser>(IHttpContextAccessor p_contextoHttp) : IEntityFilter where TUser : User<TUser>
{
    public Type TipoEntidad => typeof(Scope<TUser>);

    public IQueryable Aplica(IQueryable p_consulta)
    {
        var contexto = p_contextoHttp.HttpContext!;
        var baseDeDatos = contexto.RequestServices.GetRequiredService<IBrokerBaseDeDatos<TUser>>();
        var userId = contexto.GetUserId();
        // Union drops a scope that is granted both ways. The result stays an unrun query, so the
        // Contains below composes it into the returned query rather than loading the identifiers
        // here.
        var alcances = baseDeDatos.UserScopes.Where(s => s.UserId == userId).Select(s => s.ScopeId)
            .Union(baseDeDatos.UserRoles.Where(r => r.UserId == userId).SelectMany(r => r.Role!.Scopes).Select(s => s.ScopeId));
        return ((IQueryable<Scope<TUser>>)p_consulta).Where(s => alcances.Contains(s.Id));
    }
}
