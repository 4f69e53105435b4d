using AutoMapper.AspNet.OData.Filters;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;
using Microsoft.AspNetCore.Http;

namespace Dalrazo.OpenId.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro de filas de sesiones: sin el permiso global de lectura de sesiones, el usuario solo ve
/// las suyas.
/// </summary>
public class FiltroSessions<TUser>(IHttpContextAccessor p_contextoHttp) : IEntityFilter where TUser : User<TUser>
{
    public Type TipoEntidad => typeof(Session<TUser>);

    public IQueryable Aplica(IQueryable p_consulta)
    {
        var consulta = (IQueryable<Session<TUser>>)p_consulta;
        var contexto = p_contextoHttp.HttpContext!;
        if (contexto.GetPermisos().HayPermisoGlobal(ConstantesOpenId.Permisos.SesionesView))
            return consulta;
        var userId = contexto.GetUserId();
        return consulta.Where(s => s.UserId == userId);
    }
}
