/*
 * AutoMapper profile that turns an Authorization entity into its Autorizacion DTO. It pairs each
 * source member with its renamed destination, and the nested Application and User objects map
 * through whatever maps exist for their types.
 */
using AutoMapper;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.Mapeos;

public class MapaAutorizaciones<TUser, TUsuario>:Profile where TUser: User<TUser>
                                                                             where TUsuario : Identity.Modelos.Dtos.Usuario<TUsuario>
{
	public MapaAutorizaciones() : base()
	{
		CreateMap<Authorization<TUser>, Autorizacion<TUsuario>>(MemberList.Destination)
			.ForMember(d => d.Id, o=> o.MapFrom(s => s.Id))
			.ForMember(d => d.Aplicacion, o=>o.MapFrom(s => s.Application))
			.ForMember(d => d.AplicacionId, o=>o.MapFrom(s => s.ApplicationId))
			.ForMember(d => d.Estado, o=>o.MapFrom(s => s.Status))
			.ForMember(d => d.FechaCreacion, o=>o.MapFrom(s => s.CreationDate))
			.ForMember(d => d.Usuario, o=>o.MapFrom(s => s.User))
			.ForMember(d => d.IdUsuario, o=>o.MapFrom(s => s.UserId))
			.ForMember(d => d.Alcances, o=>o.MapFrom(s => s.Scopes.Select(s => s.Scope)))
			.ForAllMembers(o=>o.ExplicitExpansion());
	}
}
