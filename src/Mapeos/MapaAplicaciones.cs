/*
 * Defines an AutoMapper profile that copies an Application of the TUser family into an Aplicacion
 * of the TUsuario family, pairing each English source member with its Spanish destination member.
 */
using AutoMapper;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dtos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.OpenId.Mapeos;

/// <summary>
/// The constraints tie each type argument to its own generic base, so one profile is needed for
/// each pair of user types in use.
/// </summary>
public class MapaAplicaciones<TUser, TUsuario> : Profile
    where TUser : User<TUser>
    where TUsuario : Usuario<TUsuario>
{
    public MapaAplicaciones()
    {
        // MemberList.None skips validation of destination members left unlisted; SecretoCliente is
        // never filled from the source; ExplicitExpansion makes query projections load each member
        // only when the caller names it.
        this.CreateMap<Application<TUser>, Aplicacion<TUsuario>>(MemberList.None)
            .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
            .ForMember(d => d.IdCliente, o => o.MapFrom(s => s.ClientId))
            .ForMember(d => d.SecretoCliente, o => o.Ignore())
            .ForMember(d => d.UrisRedireccionAutorizacion, o => o.MapFrom(s => s.RedirectUris))
            .ForMember(d => d.UrisRedireccionLogout, o => o.MapFrom(s => s.PostLogoutRedirectUris))            
            .ForMember(d => d.UrisLogoutSecundario, o => o.MapFrom(s => s.BackchannelLogoutUris))
            .ForMember(d => d.RequiereSesionEnLogoutSecundario, o => o.MapFrom(s => s.BackchannelLogoutSessionRequired))
            .ForMember(d => d.Imagen, o => o.MapFrom(s => s.Image))
            .ForMember(d => d.TipoAplicacion, o => o.MapFrom(s => s.ApplicationType))
            .ForMember(d => d.TipoCliente, o => o.MapFrom(s => s.ClientType))
            .ForMember(d => d.Nombre, o => o.MapFrom(s => s.DisplayName))
            .ForMember(d => d.Sesiones, o => o.MapFrom(s => s.Sessions))
            .ForMember(d => d.Usuario, o => o.MapFrom(s => s.User))
            .ForMember(d => d.IdUsuario, o => o.MapFrom(s => s.UserId))
            .ForMember(d => d.Autorizaciones, o => o.MapFrom(s => s.Authorizations))
            .ForAllMembers(o => o.ExplicitExpansion());
    }
}
