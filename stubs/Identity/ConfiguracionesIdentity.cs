// Sustituto del registro de Dalrazo.Identity (paquete del marco Dalrazo): ASP.NET Core Identity
// sobre el contexto del anfitrión, los servicios de identidad, el contexto de usuario de cada
// petición, los alcances propios del módulo de identidad y sus mapas de AutoMapper.
using AutoMapper;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Extensiones.IdentityExtensions;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Identity.Servicios.Seeders;
using Dalrazo.Inyecciones.Servicios;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalrazo.Configuraciones;

public static class ConfiguracionesIdentity
{
	public static IHostApplicationBuilder ConfiguraIdentity<TContext, TUser, TUsuario>(this IHostApplicationBuilder p_builder)
		where TContext : DbContext where TUser : User<TUser> where TUsuario : Usuario<TUsuario>
	{
		var servicios = p_builder.Services;
		servicios.AddIdentityCore<TUser>()
			.AddRoles<Role<TUser>>()
			.AddEntityFrameworkStores<TContext>()
			.AddSignInManager()
			.AddDefaultTokenProviders();
		servicios.AddMemoryCache();
		servicios.AddScoped<ServiciosIdentityEF<TContext, TUser>>();
		servicios.AddScoped<IServicioUsers<TUser>>(s => s.GetRequiredService<ServiciosIdentityEF<TContext, TUser>>());
		servicios.AddScoped<IServicioUserProfiles<TUser>>(s => s.GetRequiredService<ServiciosIdentityEF<TContext, TUser>>());
		servicios.AddScoped<IServicioRoles<TUser>>(s => s.GetRequiredService<ServiciosIdentityEF<TContext, TUser>>());
		servicios.AddScoped<IServicioUserRoles<TUser>>(s => s.GetRequiredService<ServiciosIdentityEF<TContext, TUser>>());
		servicios.AddScoped<IServicioUserLogins<TUser>>(s => s.GetRequiredService<ServiciosIdentityEF<TContext, TUser>>());
		servicios.AddScoped<IServicioUserScopes<TUser>>(s => s.GetRequiredService<ServiciosIdentityEF<TContext, TUser>>());
		servicios.AddScoped<IServicioScopes<TUser>>(s => s.GetRequiredService<ServiciosIdentityEF<TContext, TUser>>());
		servicios.AddScoped<IBrokerBaseDeDatos<TUser>, BrokerBaseDeDatosEF<TContext, TUser>>();
		servicios.AddScoped<ILoaderContextoUsuario, LoaderContextoUsuario<TUser>>();
		servicios.AddControllers(o => o.Filters.Add<FiltroContextoUsuario>());
		servicios.Configure<IdentityEndpointOptions>(p_builder.Configuration.GetSection("Identity:Endpoints"));

		// Alcances del módulo de identidad que concede el módulo OpenId a usuarios y aplicaciones.
		servicios.Configure<OpcionesSeederAlcances<TUsuario>>(o =>
		{
			string[] propios = ["yo.identity.usuarios.view", "yo.identity.perfiles.view"];
			o.Add(new Alcance<TUsuario> { Id = "yo.identity", Nombre = "Datos propios", Descripcion = "Lectura del usuario y el perfil propios", Permisos = [.. propios] });
			o.Add(new Alcance<TUsuario> { Id = "yo.identity.usuarios.view", Nombre = "Lectura del usuario propio", Descripcion = "Lectura del usuario propio", Permisos = [propios[0]] });
			o.Add(new Alcance<TUsuario> { Id = "yo.identity.perfiles.view", Nombre = "Lectura del perfil propio", Descripcion = "Lectura del perfil propio", Permisos = [propios[1]] });
		});
		servicios.AddScoped<IProcesoDeArranqueEncolado, SeederAlcances<TContext, TUser, TUsuario>>();
		servicios.ConfiguraPerfilesAutoMapper([new MapaIdentity<TUser, TUsuario>()]);
		return p_builder;
	}

	/// <summary>
	/// Mapas de las entidades de identidad a sus DTOs, con expansión explícita como los de OpenId.
	/// </summary>
	public class MapaIdentity<TUser, TUsuario> : Profile where TUser : User<TUser> where TUsuario : Usuario<TUsuario>
	{
		public MapaIdentity()
		{
			CreateMap<User<TUser>, Usuario<TUsuario>>(MemberList.None)
				.ForMember(d => d.NombreUsuario, o => o.MapFrom(s => s.UserName))
				.ForAllMembers(o => o.ExplicitExpansion());
			CreateMap<TUser, TUsuario>(MemberList.None);
			CreateMap<Scope<TUser>, Alcance<TUsuario>>(MemberList.None)
				.ForMember(d => d.Nombre, o => o.MapFrom(s => s.DisplayName))
				.ForMember(d => d.Descripcion, o => o.MapFrom(s => s.Description))
				.ForAllMembers(o => o.ExplicitExpansion());
		}
	}
}
