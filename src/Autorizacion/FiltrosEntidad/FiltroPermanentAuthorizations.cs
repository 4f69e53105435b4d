using AutoMapper.AspNet.OData.Filters;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro de filas de autorizaciones: solo las permanentes, las que el usuario concedió; las
/// ad-hoc son internas de un solo flujo.
/// </summary>
public class FiltroPermanentAuthorizations<TUser> : IEntityFilter where TUser : User<TUser>
{
    public Type TipoEntidad => typeof(Authorization<TUser>);

    public IQueryable Aplica(IQueryable p_consulta)
        => ((IQueryable<Authorization<TUser>>)p_consulta).Where(a => a.Type == AuthorizationType.Permanent);
}
