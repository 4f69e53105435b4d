/*
 * Maps the domain Scope onto the Alcance DTO, pairing each DTO property with its source by hand.
 * MemberList.None skips AutoMapper's check for unmapped members, and every member gets explicit
 * expansion, so queryable projections fill a member only when the caller asks for it, while plain
 * Map calls still copy all of them.
 */
using AutoMapper;
using Dominio = Dalrazo.OpenId.Modelos.Dominio;
using Dtos = Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.Mapeos
{
    public class AlcanceProfile : Profile
    {
        public AlcanceProfile()
        {
            // Nombres and Descripciones turn LocalizedString arrays into StringLocalizado arrays,
            // so AutoMapper needs a map between those two element types.
            this.CreateMap<Dominio.Scope, Dtos.Alcance>(MemberList.None)
                .ForMember(d => d.Id,
                    o => o.MapFrom(s => s.Id))
                .ForMember(d => d.Codigo,
                    o => o.MapFrom(s => s.Name))
                .ForMember(d => d.Nombres,
                    o => o.MapFrom(s => s.DisplayNames))
                .ForMember(d => d.Descripciones,
                    o => o.MapFrom(s => s.Descriptions))
                .ForMember(d => d.Recursos,
                    o => o.MapFrom(s => s.Resources))
                .ForMember(d => d.Descripcion,
                    o => o.MapFrom(s => s.Description))
                .ForMember(d => d.Nombre,
                    o => o.MapFrom(s => s.DisplayName))
                .ForAllMembers(o => o.ExplicitExpansion());
        }
    }
}
