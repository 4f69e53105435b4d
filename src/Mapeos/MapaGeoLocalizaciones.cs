/*
 * AutoMapper profile that copies a GeoLocation into the GeoLocalizacion DTO, pairing each source
 * member with its destination, such as IpAddress to Ip and ZipCode to CodigoPostal.
 */
using AutoMapper;
using Dalrazo.OpenId.Modelos.Dominio;
using GeoDto=Dalrazo.OpenId.Modelos.Dtos.GeoLocalizacion;

namespace Dalrazo.OpenId.Mapeos;

public class MapaGeoLocalizaciones: Profile
{
	public MapaGeoLocalizaciones():base()
	{
		CreateMap<GeoLocation, GeoDto>(MemberList.Destination)
			.ForMember(d => d.Ip, o => o.MapFrom(s => s.IpAddress))
			.ForMember(d => d.Pais, o => o.MapFrom(s => s.Country))
			.ForMember(d => d.Region, o => o.MapFrom(s => s.Region))
			.ForMember(d => d.Ciudad, o => o.MapFrom(s => s.City))
			.ForMember(d => d.CodigoPostal, o => o.MapFrom(s => s.ZipCode))
			.ForMember(d => d.Latitud, o => o.MapFrom(s => s.Latitude))
			.ForMember(d => d.Longitud, o => o.MapFrom(s => s.Longitude))
			.ForMember(d => d.Isp, o => o.MapFrom(s => s.Isp))
			.ForAllMembers(o=>o.ExplicitExpansion());
	}
}
