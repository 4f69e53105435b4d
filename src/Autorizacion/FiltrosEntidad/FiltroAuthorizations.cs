using AutoMapper.AspNet.OData.Filters;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;
using Microsoft.AspNetCore.Http;

namespace Dalrazo.OpenId.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro de filas de autorizaciones: sin el permiso global de lectura de autorizaciones, el
/// usuario solo ve las suyas.
/// </summary>
public class FiltroAuthorizations<TUser>(IHttpContextAccessor p_contextoHttp) : IEntityFilter where TUser : User<TUser>
{
    public Type TipoEntidad => typeof(Authorization<TUser>);

    public IQueryable Aplica(IQueryable p_consulta)
    {
        var consulta = (IQueryable<Authorization<TUser>>)p_consulta;
        var contexto = p_contextoHttp.HttpContext!;
        if (contexto.GetPermisos().HayPermisoGlobal(ConstantesOpenId.Permisos.AutorizacionesView))
            return consulta;
        var userId = contexto.GetUserId();
        return consulta.Where(a => a.UserId == userId);
    }
}
