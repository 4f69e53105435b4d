/*
 * Maps the domain LocalizedString to the StringLocalizado DTO, copying its culture and value.
 */
using AutoMapper;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.Mapeos
{
    public class StringLocalizadoProfile : Profile
    {
        public StringLocalizadoProfile()
        {
            // Both members use explicit expansion, so projections leave them unset unless the
            // caller requests them.
            this.CreateMap<LocalizedString, StringLocalizado>(MemberList.None)
                .ForMember(d => d.Cultura, o => o.MapFrom(s => s.Culture))
                .ForMember(d => d.Valor, o => o.MapFrom(s => s.Value))
                .ForAllMembers(o => o.ExplicitExpansion());
        }
    }
}
