/*
 * Registers an AutoMapper mapping from the domain Session to the Sesion DTO, copying each listed
 * source property into its paired destination member, such as Subject into Sujeto and Status into
 * Estado.
 */
using AutoMapper;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.Mapeos
{
    public class SesionProfile : Profile
    {
        public SesionProfile()
        {
            // MemberList.None skips configuration validation for unmapped members.
            // ExplicitExpansion on every member means query projections (ProjectTo) fill only the
            // members the caller names for expansion and leave the rest at their defaults.
            this.CreateMap<Session, Sesion>(MemberList.None)
                .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
                .ForMember(d => d.Sujeto, o => o.MapFrom(s => s.Subject))
                .ForMember(d => d.GeoLocalizacion, o => o.MapFrom(s => s.GeoLocation))
                .ForMember(d => d.AgenteDeUsuario, o => o.MapFrom(s => s.UserAgent))
                .ForMember(d => d.NombreProveedor, o => o.MapFrom(s => s.ProviderName))
                .ForMember(d => d.FechaExpiracion, o => o.MapFrom(s => s.ExpirationDate))
                .ForMember(d => d.DateRedencion, o => o.MapFrom(s => s.RedemptionDate))
                .ForMember(d => d.FechaCreacion, o => o.MapFrom(s => s.CreationDate))
                .ForMember(d => d.Estado, o => o.MapFrom(s => s.Status))
                .ForMember(d => d.AplicacionId, o => o.MapFrom(s => s.ApplicationId))
                .ForAllMembers(o => o.ExplicitExpansion());
        }
    }
}
