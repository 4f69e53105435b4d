/*
 * Maps the domain Scope to its DTO member by member without validating unmapped members, and marks
 * every member for explicit expansion so that projections include only the members requested.
 */
using AutoMapper;
using Domain = Dalrazo.OpenId.Models.Domain;
using Dtos = Dalrazo.OpenId.Models.Dtos;

namespace Dalrazo.OpenId.Mappings;
public class ScopeProfile : Profile
{
    public ScopeProfile()
    { 
        // Descriptions and DisplayNames are converted element by element through the
        // LocalizedString map.
        CreateMap<Domain.Scope, Dtos.Scope>(MemberList.None)
            .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
            .ForMember(d => d.Name, o => o.MapFrom(s => s.Name))
            .ForMember(d => d.DisplayNames, o => o.MapFrom(s => s.DisplayNames))
            .ForMember(d => d.Descriptions, o => o.MapFrom(s => s.Descriptions))
            .ForMember(d => d.Resources, o => o.MapFrom(s => s.Resources))
            .ForMember(d => d.Description, o => o.MapFrom(s => s.Description))
            .ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName))
            .ForAllMembers(o => o.ExplicitExpansion())
            ;
    }
}
