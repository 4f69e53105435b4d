/*
 * Builds AutoMapper profiles that turn domain records into DTOs: an application record into
 * Aplicacion and a geolocation record into GeoLocalizacion. Each property is copied one to one
 * under a new name, and the two profiles share no state.
 */
using Dalrazo.OpenId.Modelos.Dominio;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using AutoMapper;
using Dalrazo.OpenId.Modelos;
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.Mapeos
{
    public class AplicacionProfile : Profile
    {
        public AplicacionProfile()
        {
            // MemberList.None turns off the unmapped-member check, so any DTO property not listed
            // here keeps its default instead of failing validation. Nombres comes from the
            // collection of display names and Nombre from the single one. ExplicitExpansion means
            // a ProjectTo query fills a member only when the caller names it; plain Map calls copy
            // all listed members.
            CreateMap<Modelos.Dominio.Application, Modelos.Dtos.Aplicacion>(MemberList.None)
                .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
                .ForMember(d => d.IdCliente, o => o.MapFrom(s => s.ClientId))
                .ForMember(d => d.SecretoCliente, o => o.MapFrom(s => s.ClientSecret))
                .ForMember(d => d.Nombres, o => o.MapFrom(s => s.DisplayNames))
                .ForMember(d => d.UrisRedireccionAutorizacion, o => o.MapFrom(s => s.RedirectUris))
                .ForMember(d => d.UrisRedirecionLogout, o => o.MapFrom(s => s.PostLogoutRedirectUris))
                .ForMember(d => d.UrisLogoutSecundario, o => o.MapFrom(s => s.BackchannelLogoutUris))
                .ForMember(d => d.RequiereSesionEnLogoutSecundario, o => o.MapFrom(s => s.BackchannelLogoutSessionRequired))
                .ForMember(d => d.Permisos, o => o.MapFrom(s => s.Permissions))
                .ForMember(d => d.Imagen, o => o.MapFrom(s => s.Image))
                .ForMember(d => d.TipoAplicacion, o => o.MapFrom(s => s.ApplicationType))
                .ForMember(d => d.TipoCliente, o => o.MapFrom(s => s.ClientType))
                .ForMember(d => d.TipoConsentimiento, o => o.MapFrom(s => s.ConsentType))
                .ForMember(d => d.Nombre, o => o.MapFrom(s => s.DisplayName))
                .ForAllMembers(o => o.ExplicitExpansion());

        }
    }

    public class GeoLocationProfile : Profile
    {
        public GeoLocationProfile()
        {
            // Follows the same pattern as the application map. Under ProjectTo, asking only for
            // Pais and Ciudad leaves the other six members at their defaults.
            CreateMap<GeoLocation, Modelos.Dtos.GeoLocalizacion>(MemberList.None)
                .ForMember(d => d.Ip, o => o.MapFrom(s => s.IpAddress))
                .ForMember(d => d.Pais, o => o.MapFrom(s => s.Country))
                .ForMember(d => d.Region, o => o.MapFrom(s => s.Region))
                .ForMember(d => d.Ciudad, o => o.MapFrom(s => s.City))
                .ForMember(d => d.CodigoPostal, o => o.MapFrom(s => s.ZipCode))
                .ForMember(d => d.Latitud, o => o.MapFrom(s => s.Latitude))
                .ForMember(d => d.Longitud, o => o.MapFrom(s => s.Longitude))
                .ForMember(d => d.Isp, o => o.MapFrom(s => s.Isp))
                .ForAllMembers(o => o.ExplicitExpansion());
        }
    }
}
