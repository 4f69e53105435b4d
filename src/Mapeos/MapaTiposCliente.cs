/*
 * Converts ClientType values into TipoCliente constants through an AutoMapper profile whose
 * construction switch handles only Confidential and Public.
 */
using System;
using AutoMapper;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Mapeos
{
    /// <summary>
    /// Define las relaciones entre objetos de dominio <see cref="ClientType"/> y constantes <see cref="Modelos.Dtos.TipoCliente"/>
    /// </summary>
    public class MapaTiposCliente : Profile
    {
        public MapaTiposCliente() : base()
        {
            CreateMap<ClientType, Modelos.Dtos.TipoCliente>(MemberList.None)
                .ConstructUsing((val, dest) =>
                {
                    // ClientType.Public yields TipoCliente.Publico. Any value outside the two arms
                    // throws NotImplementedException instead of producing a default.
                    return val switch
                    {
                        ClientType.Confidential => Modelos.Dtos.TipoCliente.Confidencial,
                        ClientType.Public => Modelos.Dtos.TipoCliente.Publico,
                        _ => throw new NotImplementedException("Tipo no valido"),
                    };
                });
        }
    }
}
