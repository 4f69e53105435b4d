/*
 * Configures AutoMapper to turn a Session<TUser> domain object into a Sesion<TUsuario> DTO,
 * pairing each English-named source member with its Spanish-named destination. MemberList.None
 * skips validation of destination members that are left unlisted.
 */
using AutoMapper;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.Mapeos
{
    /// <summary>
    /// Define las relaciones entre objetos de dominio <see cref="Session{TApp}"/> y dtos <see cref="Sesion{TApp}"/>
    /// </summary>
    public class MapaSesion<TUser, TUsuario> : Profile
        where TUser : User<TUser>
        where TUsuario : Usuario<TUsuario>
    {
        public MapaSesion() : base()
        {
            var mapeo = CreateMap<Session<TUser>, Sesion<TUsuario>>(MemberList.None);

            mapeo.ForMember(d => d.Id, o => o.MapFrom(s => s.Id));
            mapeo.ForMember(d => d.IdUsuario, o => o.MapFrom(s => s.UserId));
            mapeo.ForMember(d => d.Usuario, o => o.MapFrom(s => s.User));
            // DoNotAllowNull asks AutoMapper to build a value for GeoLocalizacion even when
            // GeoLocation is null, rather than copying the null across.
            mapeo.ForMember(d => d.GeoLocalizacion, o => { o.DoNotAllowNull(); o.MapFrom(s => s.GeoLocation); });
            mapeo.ForMember(d => d.AgenteDeUsuario, o => o.MapFrom(s => s.UserAgent));
            mapeo.ForMember(d => d.NombreProveedor, o => o.MapFrom(s => s.ProviderName));
            mapeo.ForMember(d => d.FechaExpiracion, o => o.MapFrom(s => s.ExpirationDate));
            mapeo.ForMember(d => d.DateRedencion, o => o.MapFrom(s => s.RedemptionDate));
            mapeo.ForMember(d => d.FechaCreacion, o => o.MapFrom(s => s.CreationDate));
            mapeo.ForMember(d => d.Estado, o => o.MapFrom(s => s.Status));
            mapeo.ForMember(d => d.IdAplicacion, o => o.MapFrom(s => s.ApplicationId));
            mapeo.ForMember(d => d.Aplicacion, o => o.MapFrom(s => s.Application));
            mapeo.ForMember(d => d.UltimaActividad, o => o.MapFrom(s => s.LastActivity));

            // This call comes after every ForMember call. ExplicitExpansion only affects ProjectTo
            // queries, where each member must be named in the expansion list to be filled. Plain
            // Map calls still copy every member.
            mapeo.ForAllMembers(o => o.ExplicitExpansion());
        }
    }
}
