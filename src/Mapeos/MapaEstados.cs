/*
 * Maps the domain Status enum to the DTO Estado enum one value at a time; for example, Redeemed
 * becomes Consumida.
 */
using AutoMapper;
using Dalrazo.OpenId.Modelos.Dominio;
using EstadoDominio = Dalrazo.OpenId.Modelos.Dominio.Status;
using EstadoDto = Dalrazo.OpenId.Modelos.Dtos.Estado;

namespace Dalrazo.OpenId.Mapeos;

public class MapaEstados: Profile
{
	public MapaEstados():base()
	{
		CreateMap<EstadoDominio, EstadoDto>(MemberList.Destination)
			.ConstructUsing((val, dest) => val switch
			{
				Modelos.Dominio.Status.Valid => EstadoDto.Valida,
				Modelos.Dominio.Status.Inactive => EstadoDto.Inactiva,
				Modelos.Dominio.Status.Rejected => EstadoDto.Rechazada,
				Modelos.Dominio.Status.Revoked => EstadoDto.Revocada,
				Modelos.Dominio.Status.Redeemed => EstadoDto.Consumida,
				_ => throw new NotImplementedException("Estado no valido")
			});

	}
	
}
