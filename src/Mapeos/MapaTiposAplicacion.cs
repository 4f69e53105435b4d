/*
 * Converts ApplicationType values into TipoAplicacion constants through an AutoMapper profile that
 * builds the destination directly from a switch, with one arm per known value.
 */
using System;
using AutoMapper;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Mapeos
{
    /// <summary>
    /// Define las relaciones entre objetos de dominio <see cref="ApplicationType"/> y constantes <see cref="Modelos.Dtos.TipoAplicacion"/>
    /// </summary>
    public class MapaTiposAplicacion : Profile
    {
        public MapaTiposAplicacion() : base()
        {
            CreateMap<ApplicationType, Modelos.Dtos.TipoAplicacion>(MemberList.None)
                .ConstructUsing((val, dest) => 
                {
                    // Each known value has its own arm; for example,
                    // ApplicationType.OwnedAutonomous becomes TipoAplicacion.AutonomaPropia. Any
                    // other value, such as a number cast to the enum with no named member, reaches
                    // the discard arm and throws NotImplementedException.
                    return val switch
                    {
                        ApplicationType.MainFront
                            => Modelos.Dtos.TipoAplicacion.FrontPrincipal,
                        ApplicationType.Autonomous
                            => Modelos.Dtos.TipoAplicacion.Autonoma,
                        ApplicationType.NonAutonomous
                            => Modelos.Dtos.TipoAplicacion.NoAutonoma,
                        ApplicationType.OwnedAutonomous
                            => Modelos.Dtos.TipoAplicacion.AutonomaPropia,
                        ApplicationType.OwnedNonAutonomous
                            => Modelos.Dtos.TipoAplicacion.NoAutonomaPropia,
                        _ => throw new NotImplementedException("Tipo no valido"),
                    };
                });
        }
    }
}
