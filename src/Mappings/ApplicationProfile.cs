/*
 * Registers an AutoMapper map from the domain Application to its DTO. It names each member that is
 * copied and marks all of them for explicit expansion, so a LINQ projection built from this map
 * selects only the members the caller asks for.
 */
using AutoMapper;
using Domain = Dalrazo.OpenId.Models.Domain;
using Dtos = Dalrazo.OpenId.Models.Dtos;

namespace Dalrazo.OpenId.Mappings;
public class ApplicationProfile : Profile
{
    public ApplicationProfile()
    { 
        // MemberList.None turns off configuration validation for unmapped members, so DTO members
        // left out here do not make it fail. DisplayNames relies on the LocalizedString map for
        // its elements.
        CreateMap<Domain.Application, Dtos.Application>(MemberList.None)
            .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
            .ForMember(d => d.ClientId, o => o.MapFrom(s => s.ClientId))
            .ForMember(d => d.ClientSecret, o => o.MapFrom(s => s.ClientSecret))
            .ForMember(d => d.DisplayNames, o => o.MapFrom(s => s.DisplayNames))
            .ForMember(d => d.RedirectUris, o => o.MapFrom(s => s.RedirectUris))
            .ForMember(d => d.PostLogoutRedirectUris, o => o.MapFrom(s => s.PostLogoutRedirectUris))
            .ForMember(d => d.BackchannelLogoutUris, o => o.MapFrom(s => s.BackchannelLogoutUris))
            .ForMember(d => d.BackchannelLogoutSessionRequired, o => o.MapFrom(s => s.BackchannelLogoutSessionRequired))
            .ForMember(d => d.Permissions, o => o.MapFrom(s => s.Permissions))
            .ForMember(d => d.Image, o => o.MapFrom(s => s.Image))
            .ForMember(d => d.ApplicationType, o => o.MapFrom(s => s.ApplicationType))
            .ForMember(d => d.ClientType, o => o.MapFrom(s => s.ClientType))
            .ForMember(d => d.ConsentType, o => o.MapFrom(s => s.ConsentType))
            .ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName))
            .ForAllMembers(o => o.ExplicitExpansion());
    }
}
