/*
 * Maps a domain LocalizedString to its DTO by culture and value; the Application and Scope
 * profiles use this as the element map for their localized arrays.
 */
using AutoMapper;
using Domain = Dalrazo.OpenId.Models.Domain;
using Dtos = Dalrazo.OpenId.Models.Dtos;

namespace Dalrazo.OpenId.Mappings;
public class LocalizedStringProfile : Profile
{
    public LocalizedStringProfile()
    { 
        CreateMap<Domain.LocalizedString, Dtos.LocalizedString>(MemberList.None)
            .ForMember(d => d.Culture, o => o.MapFrom(s => s.Culture))
            .ForMember(d => d.Value, o => o.MapFrom(s => s.Value))
            .ForAllMembers(o => o.ExplicitExpansion())
            ;
    }
}
