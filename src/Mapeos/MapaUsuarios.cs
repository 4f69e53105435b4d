/*
 * AutoMapper profile that maps the OpenID user entity to its DTO. It reuses the base identity user
 * map and passes its own settings down to the concrete TUser and TUsuario pair.
 */
using AutoMapper;

using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.Mapeos;

/// <summary>
/// Mapa de los usuarios.
/// </summary>
public class MapaUsuarios<TUser, TUsuario>:Profile
	where TUser : OpenIdUser<TUser>
	where TUsuario :UsuarioOpenId<TUsuario>
{

	/// <summary>
	/// El constructor del mapa.
	/// </summary>
	public MapaUsuarios()
	{
		var mapeo = CreateMap<OpenIdUser<TUser>, UsuarioOpenId<TUsuario>>(MemberList.None);
		mapeo.Include<TUser,TUsuario>();
		mapeo.IncludeBase<Dalrazo.Identity.Modelos.Dominio.User<TUser>, Dalrazo.Identity.Modelos.Dtos.Usuario<TUsuario>>();
		mapeo.ForMember(d => d.Aplicacion, s => s.MapFrom(s => s.Application));
		mapeo.ForMember(d => d.Sesiones, s => s.MapFrom(s => s.Sessions));
		mapeo.ForMember(d => d.Autorizaciones, s => s.MapFrom(s => s.Authorizations));
		// Applied last, so every member, including the three renamed collections, is projected
		// only when a query explicitly expands it.
		mapeo.ForAllMembers(d => d.ExplicitExpansion());
	}
}
