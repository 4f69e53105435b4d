using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.OData.ModelBuilder;
using Microsoft.OData.Edm;
using Dalrazo.Configuraciones;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Servicios.Seeders;
using Dalrazo.Inyecciones.Servicios;
using Dalrazo.OData.Configuraciones;
using Dalrazo.OpenId.Autorizacion;
using Dalrazo.OpenId.Autorizacion.FiltrosEntidad;
using Dalrazo.OpenId.CasosDeUso;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Configuraciones;
using Dalrazo.OpenId.Convenciones;
using Dalrazo.OpenId.Mapeos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dtos;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.Extensions;
using Dalrazo.OpenId.Servicios;
using Dalrazo.OpenId.Servicios.Dominio;
using Dalrazo.OpenId.Servicios.EventListeners.Internos;
using Dalrazo.OpenId.Servicios.Seeders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using static Dalrazo.Configuraciones.ConfiguracionesMvc;
using static Dalrazo.Configuraciones.ConfiguracionesOdata;
using OpenIddict.Client;
using OpenIddict.Client.WebIntegration;

namespace Dalrazo.Configuraciones
{
	public static class ConfiguracionesOpenId
	{
		#region Propiedades
		
		/// <summary>
		/// Schema namespace for every OData type added here. The name lookups in the EDM
		/// post-configuration depend on it.
		/// </summary>
		private const string NAMESPACE = "OpenId";
		
		#endregion
		#region Métodos
		
		/// <summary>
		/// Binds the configuration section named by p_configKey, or the whole configuration root
		/// when the key is null. It then applies p_setupAction, so values set in code override
		/// bound values.
		/// </summary>
		public static IHostApplicationBuilder ConfiguraOpenId<TContext, TUser, TUsuario>(
			this IHostApplicationBuilder p_builder,
			Action<OpcionesOpenId<TUsuario>>? p_setupAction = null,
			string? p_configKey = "OpenId")
			where TContext : DbContext
			where TUser : OpenIdUser<TUser>, new()
			where TUsuario : UsuarioOpenId<TUsuario>
		{
			OpcionesOpenId<TUsuario> opciones = new OpcionesOpenId<TUsuario>();
			
			if (p_configKey != null)
			{
				p_builder.Configuration.Bind(p_configKey, opciones);
			}
			else
			{
				p_builder.Configuration.Bind(opciones);
			}

			if (p_setupAction != null)
			{
				// This runs after binding so that the delegate sees the bound values and can
				// override them.
				p_setupAction(opciones);
			}

			return p_builder.ConfiguraOpenId<TContext, TUser, TUsuario>(opciones);
		}

		private static IHostApplicationBuilder ConfiguraOpenId<TContext, TUser, TUsuario>(
			this IHostApplicationBuilder p_builder,
			OpcionesOpenId<TUsuario> p_opciones)
			where TContext : DbContext
			where TUser : OpenIdUser<TUser>, new()
			where TUsuario : UsuarioOpenId<TUsuario>
		{
			p_builder.Services.AddOptions<OpenIddict.Server.AspNetCore.OpenIddictServerAspNetCoreOptions>()
				.Configure<IOptions<OpcionesRedireccionHttps>>((options, opciones) =>
				{
					// The value is read when the server options are materialized, not when this
					// method runs. When PermitirHttp is true, requests over plain HTTP are
					// accepted.
					options.DisableTransportSecurityRequirement = opciones.Value.PermitirHttp;
				});
			
			p_builder.Services.AddOptions<OpenIddict.Client.AspNetCore.OpenIddictClientAspNetCoreOptions>()
				.Configure<IOptions<OpcionesRedireccionHttps>>((options, opciones) =>
				{
					options.DisableTransportSecurityRequirement = opciones.Value.PermitirHttp;
				});

			// Register the OpenID Connect core services.
			p_builder.Services.AddOpenIdCore<TContext, TUser>(options =>
			{
				// Configuración del emisor si se proporciona en las opciones.
				if (!String.IsNullOrEmpty(p_opciones.Emisor))
				{
					// A relative or malformed Emisor throws UriFormatException at startup.
					options.Issuer = new Uri(p_opciones.Emisor);
				}

				// Configuración del certificado de cifrado desde datos base64 si se proporciona.
				if (!String.IsNullOrEmpty(p_opciones.CertificadoCifrado?.Datos))
				{
					// A malformed Base64 value throws FormatException during startup. A null
					// Password is passed through as-is to the certificate constructor.
					options.EncryptionCertificate = new X509Certificate2(
						Convert.FromBase64String(p_opciones.CertificadoCifrado.Datos),
						p_opciones.CertificadoCifrado.Password
					);
				}
				// Configuración del certificado de cifrado desde una ruta de archivo si se proporciona.
				if (!String.IsNullOrEmpty(p_opciones.CertificadoCifrado?.Ruta))
				{
					// When both Datos and Ruta are set, the file path wins because it is assigned
					// last. The same holds for the signing certificate below.
					options.EncryptionCertificate = new X509Certificate2(
						p_opciones.CertificadoCifrado.Ruta,
						p_opciones.CertificadoCifrado.Password
					);
				}

				// Configuración del certificado de firma desde datos base64 si se proporciona.
				if (!String.IsNullOrEmpty(p_opciones.CertificadoFirma?.Datos))
				{
					options.SigningCertificate = new X509Certificate2(
						Convert.FromBase64String(p_opciones.CertificadoFirma.Datos),
						p_opciones.CertificadoFirma.Password
					);
				}
				// Configuración del certificado de firma desde una ruta de archivo si se proporciona.
				if (!String.IsNullOrEmpty(p_opciones.CertificadoFirma?.Ruta))
				{
					options.SigningCertificate = new X509Certificate2(
						p_opciones.CertificadoFirma.Ruta,
						p_opciones.CertificadoFirma.Password
					);
				}

				// Habilitación de la validación de tokens si se proporciona en las opciones.
				options.EnableTokenEntryValidation = p_opciones.ValidarTokens;

				// Habilitación de la validación de autorizaciones si se proporciona en las opciones.
				options.EnableAuthorizationEntryValidation = p_opciones.ValidarAuthorizaciones;

				// Configuración de la expiración del token de acceso si se proporciona en las opciones.
				options.AccesstokenLifetime = p_opciones.ExpiracionTokenAcceso;

				// Configuración de la expiración del código de autorización si se proporciona en las opciones.
				options.AuthorizationCodeLifetime = p_opciones.ExpiracionAutorizacion;

				// Configuración de la expiración del token de refresco si se proporciona en las opciones.
				options.RefreshTokenLifetime = p_opciones.ExpiracionTokenRefresco;

				// Configuración de la expiración del token de estado si se proporciona en las opciones.
				options.StateTokenLifetime = p_opciones.ExpiracionTokenEstado;
				
				// Registra las configuraciones de clientes.
                var registros = new List<OpenIddictClientRegistration> ();
                // The Dalrazo Identity client is registered only when all five values are
                // non-empty. If any one is missing it is skipped without error. A relative or
                // malformed URI throws UriFormatException because UriKind.Absolute is required.
                if (!String.IsNullOrEmpty(p_opciones.ProveedoresIdentidad.DalrazoIdentity?.Emisor))
                {
                	if (!String.IsNullOrEmpty(p_opciones.ProveedoresIdentidad.DalrazoIdentity?.UrlConfiguracion))
                	{
                		if (!String.IsNullOrEmpty(p_opciones.ProveedoresIdentidad.DalrazoIdentity?.IdCliente))
                		{
                			if (!String.IsNullOrEmpty(p_opciones.ProveedoresIdentidad.DalrazoIdentity?.SecretoCliente))
                			{
                				if (!String.IsNullOrEmpty(p_opciones.ProveedoresIdentidad.DalrazoIdentity?.UriRedireccion))
                				{
	                				var registro = new OpenIddictClientRegistration
	                				{
				                        Issuer = new Uri(p_opciones.ProveedoresIdentidad.DalrazoIdentity.Emisor, UriKind.Absolute),
				                        ClientId = p_opciones.ProveedoresIdentidad.DalrazoIdentity.IdCliente,
				                        ClientSecret = p_opciones.ProveedoresIdentidad.DalrazoIdentity.SecretoCliente,
				                        ConfigurationEndpoint = new Uri(p_opciones.ProveedoresIdentidad.DalrazoIdentity.UrlConfiguracion, UriKind.Absolute),
				                        RedirectUri = new Uri(p_opciones.ProveedoresIdentidad.DalrazoIdentity.UriRedireccion, UriKind.Absolute),
				                        ProviderDisplayName = "Dalrazo Identity",
				                        ProviderName = "dalrazo",
				                        Scopes = {
				                        	"yo.identity.usuarios.view",
											"yo.identity.perfiles.view"
				                        }
	                				};
	                				registros.Add(registro);
                				}
                			}
                		}
                	}
                }
                // Google is registered only when the client id, secret and redirect URI are all
                // non-empty. If any is missing it is skipped without error.
                if (!String.IsNullOrEmpty(p_opciones.ProveedoresIdentidad.Google?.IdCliente))
                {
                	if (!String.IsNullOrEmpty(p_opciones.ProveedoresIdentidad.Google?.SecretoCliente))
                	{
                		if (!String.IsNullOrEmpty(p_opciones.ProveedoresIdentidad.Google?.UriRedireccion))
                		{
	                        // The registration is built by hand with Google provider settings and
	                        // a fixed provider type, then adjusted through the Google integration
	                        // builder.
	                        var google = new OpenIddictClientWebIntegrationBuilder.Google(new OpenIddictClientRegistration {
								ProviderSettings = new OpenIddictClientWebIntegrationSettings.Google(),
								ProviderType = "e0e90ce7-adb5-4b05-9f54-594941e5d960"
	                        });
	                        
	                        google.SetProviderName("google");
	                        google.SetProviderDisplayName("Google");
            			    google.SetClientId(p_opciones.ProveedoresIdentidad.Google.IdCliente);
			                google.SetClientSecret(p_opciones.ProveedoresIdentidad.Google.SecretoCliente);
			                google.SetRedirectUri(new Uri(p_opciones.ProveedoresIdentidad.Google.UriRedireccion, UriKind.Absolute));
 	                        google.AddScopes(new string[] {
	                        	"openid",
	                        	"https://www.googleapis.com/auth/userinfo.email"
 							});

		                    // Only the Registration object is kept. The builder itself is
		                    // discarded after this point.
		                    registros.Add(google.Registration);
                		}
                	}
                }
                // This receives an empty array when no provider qualifies, so the client ends up
                // with no registrations.
                options.SetClientRegistrations(registros.ToArray());

				// Configura los endpoints.
				options.AuthorizationEndpointUris = new List<String>{ $"{ConBarraFinal(p_opciones.Endpoints.Prefijo ?? "oidc/")}authorize" };
				options.EndSessionEndpointUris = new List<String>{ $"{ConBarraFinal(p_opciones.Endpoints.Prefijo ?? "oidc/")}logout" };
				// The doubled braces produce a literal "{provider}" route placeholder inside the
				// interpolated string, e.g. "oidc/login/{provider}/callback".
				options.RedirectionEndpointUris = new List<String>{ $"{ConBarraFinal(p_opciones.Endpoints.Prefijo ?? "oidc/")}login/{{provider}}/callback" };
				options.RevocationEndpointUris = new List<String>{ $"{ConBarraFinal(p_opciones.Endpoints.Prefijo ?? "oidc/")}token/revoke" };
				options.TokenEndpointUris = new List<String>{ $"{ConBarraFinal(p_opciones.Endpoints.Prefijo ?? "oidc/")}token" };
				options.UserInfoEndpointUris = new List<String>{ $"{ConBarraFinal(p_opciones.Endpoints.Prefijo ?? "oidc/")}userinfo" };
				options.TokenIntrospectionEndpointUris = new List<String>{ $"{ConBarraFinal(p_opciones.Endpoints.Prefijo ?? "oidc/")}token/introspect" };
				if (!String.IsNullOrEmpty(p_opciones.RutaAuthorizeFront))
				{
					// The front route goes at index 0, ahead of the prefixed route, and both stay
					// in the list.
					options.AuthorizationEndpointUris.Insert(0, p_opciones.RutaAuthorizeFront);
				}
				if (!String.IsNullOrEmpty(p_opciones.RutaLogoutFront))
				{
					options.EndSessionEndpointUris.Insert(0, p_opciones.RutaLogoutFront);
				}
			});

			// Registra el servicio de aplicaciones.
			p_builder.Services.AddScoped<IServicioApplications<TUser>, ServicioApplications<TUser>>();
			// Implement the corresponding use cases
			p_builder.Services.AddScoped<ICasosDeUsoAplicaciones<TUsuario>, CasosDeUsoAplicaciones<TUsuario, TUser>>();

			// Registra el servicio de autorizaciones.
			p_builder.Services.AddScoped<IServicioAuthorizations<TUser>, ServicioAuthorizations<TUser>>();
			// Implement the corresponding use cases
			p_builder.Services.AddScoped<ICasosDeUsoAutorizaciones<TUsuario>, CasosDeUsoAutorizaciones<TUsuario, TUser>>();

			// Registra el servicio de alcances de autorizaciones.
			p_builder.Services.AddScoped<IServicioAuthorizationScopes<TUser>, ServicioAuthorizationScopes<TUser>>();
			
			// Registra el servicio de sesiones.
			p_builder.Services.AddScoped<IServicioSessions<TUser>, ServicioSessions<TUser>>();
			// Implement the corresponding use cases
			p_builder.Services.AddScoped<ICasosDeUsoSesiones<TUsuario>, CasosDeUsoSesiones<TUsuario, TUser>>();

			p_builder.Services.AddScoped<IBrokerBaseDeDatos<TUser>, BrokerBaseDeDatosEF<TContext, TUser>>();
			p_builder.Services.AddScoped<IGeoLocationService, FreeIpApiGeoLocationService>();
			p_builder.Services.AddHostedService<InicializadorDeAlcancesDeApplicationCreated<TUser>>();
			p_builder.Services.AddHostedService<InicializadorDeAlcancesDeApplicationUpdated<TUser>>();
			p_builder.Services.AddHostedService<InicializadorDeAlcancesDeUserCreated<TUser>>();
			p_builder.Services.AddHostedService<CoordinadorDeBackchannelLogout<TUser>>();
						
			// Configura la configuración principal de los endpoints de OpenIdConnect
			p_builder.Services.ConfigureOpenIdApiEndpoints((options) =>
			{
				options.DisableAuthorize = p_opciones.Endpoints.DeshabilitarAuthorize;
				options.DisableBackchannelLogout = p_opciones.Endpoints.DeshabilitarBackchannelLogout;
				options.DisableLogout = p_opciones.Endpoints.DeshabilitarLogout;
				options.DisableOauthLogin = p_opciones.Endpoints.DeshabilitarOauthLogin;
				options.DisableProviders = p_opciones.Endpoints.DeshabilitarProviders;
				options.DisableOauthLoginCallback = p_opciones.Endpoints.DeshabilitarOauthLoginCallback;
				options.DisableToken = p_opciones.Endpoints.DehabilitarToken;
				options.DisableUserInfo = p_opciones.Endpoints.DeshabilitarUserInfo;
				options.DisableApplicationManagement = p_opciones.Endpoints.DeshabilitarGestionDeAplicaciones;
				options.DisableAuthorizationManagement = p_opciones.Endpoints.DeshabilitarGestionDeAutorizaciones;
				options.DisableSessionManagement = p_opciones.Endpoints.DeshabilitarGestionDeSesiones;
				// The default here is "oidc" without a slash, while the server routes use "oidc/".
				// Both resolve to the same paths after ConBarraFinal.
				options.Prefix = p_opciones.Endpoints.Prefijo ?? "oidc";
				options.Tag = p_opciones.Endpoints.Etiqueta ?? "OpenIdConnect";
				options.ApplicationsTag = p_opciones.Endpoints.EtiquetaAplicaciones ?? "OpenIdConnect.Aplicaciones";
				options.SessionsTag = p_opciones.Endpoints.EtiquetaSesiones ?? "OpenIdConnect.Sesiones";
				options.AuthorizationsTag = p_opciones.Endpoints.EtiquetaAutorizaciones ?? "OpenIdConnect.Autorizaciones";
				options.OwnedProviderNames = new List<String>();
				// "dalrazo" is listed as owned whenever the DalrazoIdentity section exists,
				// whether or not its registration above was created.
				if (p_opciones.ProveedoresIdentidad?.DalrazoIdentity != null)
				{
					if (!options.OwnedProviderNames.Contains("dalrazo"))
					{
						options.OwnedProviderNames.Add("dalrazo");
					}
				}
			});
			
			// Reemplaza la implementación de ILoaderContextoUsuario utilizada por Identity con LoaderContextoUsuario<TUser> de OpenId
			var servicioActual = p_builder.Services.FirstOrDefault(d => d.ServiceType == typeof(ILoaderContextoUsuario));
			if (servicioActual != null
				&& servicioActual.ImplementationType == typeof(Dalrazo.Identity.Autorizacion.LoaderContextoUsuario<TUser>))
			{
				p_builder.Services.RemoveAll<ILoaderContextoUsuario>();
			}
			// TryAddScoped registers the OpenId loader only when no ILoaderContextoUsuario remains
			// after the removal above.
			p_builder.Services.TryAddScoped<ILoaderContextoUsuario, Dalrazo.OpenId.Autorizacion.LoaderContextoUsuario<TUser>>();
			
			// Ajustar modelo EDM para exposición de la interfaz de gestión de OpenIdConnect.
			p_builder.ConfiguraServiciosOData((s) =>
			{
				// Several IEntityFilter registrations coexist under one service type. Each filter
				// is added once per call.
				s.AddScoped<AutoMapper.AspNet.OData.Filters.IEntityFilter, FiltroScopes<TUser>>();
				s.AddScoped<AutoMapper.AspNet.OData.Filters.IEntityFilter, FiltroAuthorizations<TUser>>();
				s.AddScoped<AutoMapper.AspNet.OData.Filters.IEntityFilter, FiltroPermanentAuthorizations<TUser>>();
				s.AddScoped<AutoMapper.AspNet.OData.Filters.IEntityFilter, FiltroSessions<TUser>>();
			});
			// AddControllers can be called again safely. The feature provider is added to the
			// shared ApplicationPartManager that the app's other controllers also use.
			p_builder.Services.AddControllers().PartManager.FeatureProviders.Add(new OpenIdControllerFeatureProvider<TUser, TUsuario>());
			
			p_builder.Services.AddSingleton<ConvencionPrefijoOpenId<TUser, TUsuario>>();
			// Each convention is a singleton that is applied to ODataOptions through its own
			// IConfigureOptions. Configure callbacks run in registration order.
			p_builder.Services.AddSingleton<IConfigureOptions<Microsoft.AspNetCore.OData.ODataOptions>, ConfiguradorODataOptionsConvention<ConvencionPrefijoOpenId<TUser, TUsuario>>>();

			p_builder.Services.AddSingleton<ConvencionActivacionOpenId<TUser, TUsuario>>();
			p_builder.Services.AddSingleton<IConfigureOptions<Microsoft.AspNetCore.OData.ODataOptions>, ConfiguradorODataOptionsConvention<ConvencionActivacionOpenId<TUser, TUsuario>>>();
			
			// Configurar seeders.
			p_builder.Services.Configure<OpcionesSeederFrontPrincipal>(options =>
			{
				options.IdCliente = p_opciones.Seeders.ClienteFront.IdCliente;
				options.SecretoCliente = p_opciones.Seeders.ClienteFront.SecretoCliente;
				options.Nombre = p_opciones.Seeders.ClienteFront.Nombre;
				options.Imagen = p_opciones.Seeders.ClienteFront.Imagen;
			});
			// The front client seeder is registered as a startup process, reading
			// OpcionesSeederFrontPrincipal configured just above.
			p_builder.Services.AddScoped<IProcesoDeArranqueEncolado, SeederFrontPrincipal<TUser, TUsuario>>();
			p_builder.Services.Configure<OpcionesSeederAlcances<TUsuario>>((options =>
			{
				// Each scope maps to the permissions it grants. "offline_access" and "openid"
				// grant no permissions. None of these scopes is heritable.
				options.Add(new Alcance<TUsuario>
				{
					Id = "offline_access",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Token de refresco",
					Descripcion = "Permiso para generar tokens de refresco",
					Permisos = new List<String>()
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "openid",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Token de identidad",
					Descripcion = "Permiso para generar tokens de identidad",
					Permisos = new List<String>()
				});
				// "oidc" grants every management permission of applications, authorizations and
				// sessions, matching the union of the three narrower scopes below.
				options.Add(new Alcance<TUsuario>
				{
					Id = "oidc",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Administración de aplicaciones, autorizaciones y sesiones",
					Descripcion = "Permiso para la lectura, creación, edición y borrado de aplicaciones, autorizaciones y sesiones",
					Permisos = new List<String>(){ "oidc.aplicaciones.view", "oidc.aplicaciones.create", "oidc.aplicaciones.edit", "oidc.aplicaciones.delete", "oidc.autorizaciones.view", "oidc.autorizaciones.delete", "oidc.sesiones.view", "oidc.sesiones.delete"}
				});
				// "yo.oidc" grants only view and delete on the user's own authorizations and
				// sessions.
				options.Add(new Alcance<TUsuario>
				{
					Id = "yo.oidc",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Gestión de autorizaciones y sesiones propias",
					Descripcion = "Permiso para la lectura, y borrado de autorizaciones y sesiones propias",
					Permisos = new List<String>(){ "yo.oidc.autorizaciones.view", "yo.oidc.autorizaciones.delete", "yo.oidc.sesiones.view", "yo.oidc.sesiones.delete"}
				});
				// Ids like this one are used both as a scope id and as a permission name in
				// Permisos.
				options.Add(new Alcance<TUsuario>
				{
					Id = "oidc.aplicaciones.view",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Lectura de aplicaciones",
					Descripcion = "Permiso para la lectura de aplicaciones",
					Permisos = new List<String>(){ "oidc.aplicaciones.view"}
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "oidc.aplicaciones",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Administración de aplicaciones",
					Descripcion = "Permiso para la lectura, creación, edición y borrado de aplicaciones",
					Permisos = new List<String>(){ "oidc.aplicaciones.view", "oidc.aplicaciones.create", "oidc.aplicaciones.edit", "oidc.aplicaciones.delete"}
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "oidc.autorizaciones.view",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Lectura de autorizaciones",
					Descripcion = "Permiso para la lectura de autorizaciones",
					Permisos = new List<String>(){ "oidc.autorizaciones.view"}
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "oidc.autorizaciones",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Administración de autorizaciones",
					Descripcion = "Permiso para la lectura y borrado de autorizaciones",
					Permisos = new List<String>(){ "oidc.autorizaciones.view", "oidc.autorizaciones.delete"}
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "yo.oidc.autorizaciones.view",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Lectura de autorizaciones propias",
					Descripcion = "Permiso para la lectura de autorizaciones propias",
					Permisos = new List<String>(){ "yo.oidc.autorizaciones.view"}
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "yo.oidc.autorizaciones",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Gestión de autorizaciones propias",
					Descripcion = "Permiso para la lectura y borrado de autorizaciones propias",
					Permisos = new List<String>(){ "yo.oidc.autorizaciones.view", "yo.oidc.autorizaciones.delete"}
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "oidc.sesiones.view",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Lectura de sesiones",
					Descripcion = "Permiso para la lectura de sesiones",
					Permisos = new List<String>(){ "oidc.sesiones.view"}
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "oidc.sesiones",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Administración de sesiones",
					Descripcion = "Permiso para la lectura y borrado de sesiones",
					Permisos = new List<String>(){ "oidc.sesiones.view", "oidc.sesiones.delete"}
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "yo.oidc.sesiones.view",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Lectura de sesiones propias",
					Descripcion = "Permiso para la lectura de sesiones propias",
					Permisos = new List<String>(){ "yo.oidc.sesiones.view"}
				});
				options.Add(new Alcance<TUsuario>
				{
					Id = "yo.oidc.sesiones",
					TipoEntidad = null,
					Heredable = false,
					Nombre = "Gestión de sesiones propias",
					Descripcion = "Permiso para la lectura y borrado de sesiones propias",
					Permisos = new List<String>(){ "yo.oidc.sesiones.view", "yo.oidc.sesiones.delete"}
				});
			}));
			
			p_builder.Services.ConfiguraPerfilesAutoMapper(new Profile[]{
				new MapaAplicaciones<TUser, TUsuario>(),
				new MapaAutorizaciones<TUser, TUsuario>(),
				new MapaSesion<TUser, TUsuario>(),
				new MapaGeoLocalizaciones(),
				new MapaTiposAplicacion(),
				new MapaTiposCliente(),
				new MapaEstados(),
				new MapaUsuarios<TUser, TUsuario>(),
			});
			
			// The CLR types are renamed and placed in NAMESPACE so that the EDM post-configuration
			// can find them by name. GeoLocalizacion keeps its CLR name.
			p_builder.Services.Configure<OpcionesODataConventionModel>((opciones) =>
			{
				{
					// Agregar EntityType
					var tipoEntidad = opciones.Builder.AddEntityType(typeof(Aplicacion<TUsuario>));
					tipoEntidad.Name = "Aplicacion";
					tipoEntidad.Namespace = NAMESPACE;
					// Agregar EntityType
					var tipoAutorizacion = opciones.Builder.AddEntityType(typeof(Autorizacion<TUsuario>));
					tipoAutorizacion.Name = "Autorizacion";
					tipoAutorizacion.Namespace = NAMESPACE;
					// Agregar EntityType
					var tipoSesion = opciones.Builder.AddEntityType(typeof(Sesion<TUsuario>));
					tipoSesion.Name = "Sesion";
					tipoSesion.Namespace = NAMESPACE;
					// Agregar EntityType
					var tipoGeoLocalizacion = opciones.Builder.AddEntityType(typeof(GeoLocalizacion));
					tipoGeoLocalizacion.Namespace = NAMESPACE;
					// Agregar EnumType
					var enumeradoTipoAplicacion = opciones.Builder.AddEnumType(typeof(TipoAplicacion));
					enumeradoTipoAplicacion.Namespace = NAMESPACE;
					// Agregar EnumType
					var enumeradoTipoCliente = opciones.Builder.AddEnumType(typeof(TipoCliente));
					enumeradoTipoCliente.Namespace = NAMESPACE;
					// Agregar EnumType
					var enumeradoEstado = opciones.Builder.AddEnumType(typeof(Estado));
					enumeradoEstado.Namespace = NAMESPACE;
				}
			});
			
			// PostConfigure runs after every Configure for OpcionesModeloEdm, so the EDM model is
			// expected to be built by then. This step only adds to it, and it reads the endpoint
			// options set by ConfigureOpenIdApiEndpoints above.
			p_builder.Services.AddOptions<OpcionesModeloEdm>()
				.PostConfigure<IOptions<OpenIdExtensions.OpenIdEndpointOptions>>((opciones, opcionesOpenId) =>
				{
					// Obtener el modelo EDM desde las opciones
					IEdmModel modelo = opciones.Modelo
						?? throw new InvalidOperationException("El modelo EDM no ha sido configurado correctamente.");
					// These lookups match on the Name and NAMESPACE assigned in the
					// OpcionesODataConventionModel step. Renaming a type there makes startup throw
					// here.
					var entityTypeAplicacion = modelo.SchemaElements.FirstOrDefault(s => s.Name == "Aplicacion" && s.Namespace == NAMESPACE) as EdmEntityType
						?? throw new InvalidOperationException("No se encontró el tipo de entidad 'Aplicacion' en el modelo EDM.");
					var entityTypeAutorizacion = modelo.SchemaElements.FirstOrDefault(s => s.Name == "Autorizacion" && s.Namespace == NAMESPACE) as EdmEntityType
						?? throw new InvalidOperationException("No se encontró el tipo de entidad 'Autorizacion' en el modelo EDM.");
					var entityTypeSesion = modelo.SchemaElements.FirstOrDefault(s => s.Name == "Sesion" && s.Namespace == NAMESPACE) as EdmEntityType
						?? throw new InvalidOperationException("No se encontró el tipo de entidad 'Sesion' en el modelo EDM.");

					// A prefix that is configured as empty or whitespace puts the entity sets and
					// the "yo" singleton at the container root. Prefix is never null here, since
					// null already became "oidc" when the endpoint options were set.
					if (String.IsNullOrWhiteSpace(opcionesOpenId.Value.Prefix))
					{
						// Agregar EntitySets.
						if (!opcionesOpenId.Value.DisableApplicationManagement)
						{
							var entitySetAplicaciones = new EdmEntitySet(
								modelo.EntityContainer,
								"aplicaciones",
								entityTypeAplicacion);
							(modelo.EntityContainer.Elements as IList<IEdmEntityContainerElement>)!.Add(entitySetAplicaciones);
						}
						if (!opcionesOpenId.Value.DisableAuthorizationManagement)
						{
							var entitySetAutorizaciones = new EdmEntitySet(
								modelo.EntityContainer,
								"autorizaciones",
								entityTypeAutorizacion);
							(modelo.EntityContainer.Elements as IList<IEdmEntityContainerElement>)!.Add(entitySetAutorizaciones);
						}
						if (!opcionesOpenId.Value.DisableSessionManagement)
						{
							var entitySetSesiones = new EdmEntitySet(
								modelo.EntityContainer,
								"sesiones",
								entityTypeSesion);
							(modelo.EntityContainer.Elements as IList<IEdmEntityContainerElement>)!.Add(entitySetSesiones);
						}
						// The "yo" view exists only for authorizations and sessions. Applications
						// have no per-user navigation, so with both of those disabled no "yo" type
						// or singleton is added.
						if (!opcionesOpenId.Value.DisableAuthorizationManagement
							|| !opcionesOpenId.Value.DisableSessionManagement)
						{
							var entityTypeYo = new EdmEntityType(NAMESPACE, "yo");
							if (!opcionesOpenId.Value.DisableAuthorizationManagement)
							{
								entityTypeYo.AddUnidirectionalNavigation(
									new EdmNavigationPropertyInfo
									{
										Name = "autorizaciones",
										Target = entityTypeAutorizacion,
										TargetMultiplicity = EdmMultiplicity.Many,
									}
								);
							}
							if (!opcionesOpenId.Value.DisableSessionManagement)
							{
								entityTypeYo.AddUnidirectionalNavigation(
									new EdmNavigationPropertyInfo
									{
										Name = "sesiones",
										Target = entityTypeSesion,
										TargetMultiplicity = EdmMultiplicity.Many,
									}
								);
							}
							(modelo.SchemaElements as IList<IEdmSchemaElement>)!.Add(entityTypeYo);
							var singletonYo = new EdmSingleton(
								modelo.EntityContainer,
								"yo",
								entityTypeYo);
							(modelo.EntityContainer.Elements as IList<IEdmEntityContainerElement>)!.Add(singletonYo);
						}
					}
					else if (!opcionesOpenId.Value.DisableApplicationManagement
						|| !opcionesOpenId.Value.DisableAuthorizationManagement
						|| !opcionesOpenId.Value.DisableSessionManagement)
					{
						// The prefix is turned into a chain of OData types so that management
						// routes nest under it. For example, "/api/oidc/" trims to "api/oidc" and
						// splits into ["api", "oidc"]. That gives a singleton "api" of entity type
						// "Api", which holds a property "oidc" of complex type "Oidc", and the
						// navigations hang off "Oidc". With the default "oidc" there is one
						// segment, so the navigations sit directly on the entity type "Oidc".
						var rutas = opcionesOpenId.Value.Prefix.Trim('/').Split('/');
						var segmento = rutas[0];
						// The first segment becomes an entity type because an EdmSingleton needs
						// one. Later segments are complex types. ToTitleCase leaves all-uppercase
						// words such as "API" as they are, while the singleton name is always
						// lowercased.
						var nombreComplejoAnterior = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(segmento);
						var entityType = new EdmEntityType(NAMESPACE, nombreComplejoAnterior);
						(modelo.SchemaElements as IList<IEdmSchemaElement>)!.Add(entityType);
						var singleton = new EdmSingleton(modelo.EntityContainer, segmento.ToLower(), entityType);
						(modelo.EntityContainer.Elements as IList<IEdmEntityContainerElement>)!.Add(singleton);
						EdmStructuredType complejoAnterior = entityType;
						for (var i = 1; i < rutas.Length; i++)
						{
							segmento = rutas[i];
							var nombreComplejo = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(segmento);
							// Each segment adds a schema type named by its title-cased form in
							// NAMESPACE. Segments must therefore be non-empty, must differ from
							// each other after title-casing, and must not be "yo", which the "Yo"
							// type below already uses. "api//oidc" would yield an empty name.
							var complexType = new EdmComplexType(NAMESPACE, nombreComplejo);
							(modelo.SchemaElements as IList<IEdmSchemaElement>)!.Add(complexType);
							complejoAnterior.AddProperty(new EdmStructuralProperty(complejoAnterior, segmento.ToLower(), new EdmComplexTypeReference(complexType, false)));
							complejoAnterior = complexType;
						}
						if (!opcionesOpenId.Value.DisableApplicationManagement)
						{
							complejoAnterior.AddUnidirectionalNavigation(
								new EdmNavigationPropertyInfo
								{
									Name = "aplicaciones",
									Target = entityTypeAplicacion,
									TargetMultiplicity = EdmMultiplicity.Many,
								}
							);
						}
						if (!opcionesOpenId.Value.DisableAuthorizationManagement)
						{
							complejoAnterior.AddUnidirectionalNavigation(
								new EdmNavigationPropertyInfo
								{
									Name = "autorizaciones",
									Target = entityTypeAutorizacion,
									TargetMultiplicity = EdmMultiplicity.Many,
								}
							);
						}
						if (!opcionesOpenId.Value.DisableSessionManagement)
						{
							complejoAnterior.AddUnidirectionalNavigation(
								new EdmNavigationPropertyInfo
								{
									Name = "sesiones",
									Target = entityTypeSesion,
									TargetMultiplicity = EdmMultiplicity.Many,
								}
							);
						}
						if (!opcionesOpenId.Value.DisableAuthorizationManagement
							|| !opcionesOpenId.Value.DisableSessionManagement)
						{
							var complexTypeYo = new EdmComplexType(NAMESPACE, "Yo");
							(modelo.SchemaElements as IList<IEdmSchemaElement>)!.Add(complexTypeYo);
							if (!opcionesOpenId.Value.DisableAuthorizationManagement)
							{
								complexTypeYo.AddUnidirectionalNavigation(
									new EdmNavigationPropertyInfo
									{
										Name = "autorizaciones",
										Target = entityTypeAutorizacion,
										TargetMultiplicity = EdmMultiplicity.Many,
									}
								);
							}
							if (!opcionesOpenId.Value.DisableSessionManagement)
							{
								complexTypeYo.AddUnidirectionalNavigation(
									new EdmNavigationPropertyInfo
									{
										Name = "sesiones",
										Target = entityTypeSesion,
										TargetMultiplicity = EdmMultiplicity.Many,
									}
								);
							}
							// "yo" is added as a non-nullable complex property of the last prefix
							// segment, beside the management navigations. For example, "oidc"
							// gives the path oidc/yo/sesiones.
							complejoAnterior.AddProperty(new EdmStructuralProperty(complejoAnterior, "yo", new EdmComplexTypeReference(complexTypeYo, false)));
						}
					}
				});
			
			return p_builder;
		}

		/// <summary>
		/// Appends "/" only when missing, e.g. "oidc" and "oidc/" both become "oidc/". Callers
		/// always pass a non-null value, through ??.
		/// </summary>
		private static String ConBarraFinal(String uri)
		{
			if (uri.EndsWith("/")) return uri;
			return uri + "/";
		}
		#endregion
		#region Métodos de Extensión

		/// <summary>
		/// Configura el modelo de entidad OpenIddict para usar con Entity Framework Core.
		/// </summary>
		/// <remarks>
		/// Primero, use este novedoso método en su contexto de base de datos.
		/// <code language="csharp">
		/// protected override void OnModelCreating(ModelBuilder builder)
		/// {
		///     builder.UsaOpenId&lt;TUser&gt;(tipoBd);
		/// }
		/// </code>
		/// Luego, agregue una migración:
		/// <code>
		/// dotnet ef migrations add UsaOpenId
		/// </code>
		/// Finalmente, después de crear la migración, aplíquela a su base de datos:
		/// <code>
		/// dotnet ef database update
		/// </code>
		/// </remarks>
		/// <returns>El <see cref="ModelBuilder"/>.</returns>
		/// <param name="builder">El <see cref="ModelBuilder"/>.</param>
		/// <param name="tipoBd">El tipo de base de datos.</param>
		/// <param name="tablePrefix">El prefijo de las tablas.</param>
		/// <param name="squema">El squema de la base de datos.</param>
		/// <typeparam name="TUser">El tipo de entidad que representa a los usuarios en la base de datos.</typeparam>
		public static ModelBuilder UsaOpenId<TUser>(
			this ModelBuilder builder,
			OpcionesContextoBd.TipoBd tipoBd,
			String? tablePrefix = default,
			String? squema = default)
			where TUser : OpenIdUser<TUser>
		{
			// Forwards to OpenIdEntityFrameworkCoreHelpers with the same arguments.
			return OpenIdEntityFrameworkCoreHelpers.UseOpenId<TUser>(builder, tipoBd, tablePrefix, squema);
		}

		#endregion
		#region Clases anidadas

		/// <summary>
		/// Opciones de configuración para la integración de OpenIdConnect.
		/// </summary>
		public class OpcionesOpenId<TUsuario>
		{
			/// <summary>
			/// Obtiene o establece la URI del emisor.
			/// </summary>
			public String? Emisor { get; set; }
			/// <summary>
			/// Obtiene o establece la URI autorizar del front.
			/// </summary>
			public String? RutaAuthorizeFront { get; set; }
			/// <summary>
			/// Obtiene o establece la URI cerrar sesión del front.
			/// </summary>
			public String? RutaLogoutFront { get; set; }
			/// <summary>
			/// Obtiene o establece si se valida la lógica de negocio de los tokens.
			/// </summary>
			public Boolean ValidarTokens { get; set; }
			/// <summary>
			/// Obtiene o establece si se valida la lógica de negocio de las autorizaciones.
			/// </summary>
			public Boolean ValidarAuthorizaciones { get; set; }
			/// <summary>
			/// Obtiene o establece las opciones del certificado de cifrado.
			/// </summary>
			public OpcionesCertificado? CertificadoCifrado { get; set; }
			/// <summary>
			/// Obtiene o establece las opciones del certificado de firma.
			/// </summary>
			public OpcionesCertificado? CertificadoFirma { get; set; }
			/// <summary>
			/// Obtiene o establece el tiempo de expiración del token de acceso.
			/// </summary>
			public TimeSpan? ExpiracionTokenAcceso { get; set; }
			/// <summary>
			/// Obtiene o establece el tiempo de expiración de la autorización.
			/// </summary>
			public TimeSpan? ExpiracionAutorizacion { get; set; }
			/// <summary>
			/// Obtiene o establece el tiempo de expiración del token de refresco.
			/// </summary>
			public TimeSpan? ExpiracionTokenRefresco { get; set; }
			/// <summary>
			/// Obtiene o establece el tiempo de expiración del token de estado.
			/// </summary>
			public TimeSpan? ExpiracionTokenEstado { get; set; }
			/// <summary>
			/// Obtiene o establece las opciones de los proveedores de identidad.
			/// </summary>
			public OpcionesProveedoresIdentidad ProveedoresIdentidad {
				get;
				set;
			} = new OpcionesProveedoresIdentidad();
			/// <summary>
			/// Obtiene o establece las opciones de los endpoints.
			/// </summary>
			public OpcionesEndpoints Endpoints
			{
				get;
				set;
			} = new OpcionesEndpoints();
			/// <summary>
			/// Obtiene o establece las opciones de los seeders.
			/// </summary>
			public OpcionesSeeders Seeders
			{
				get;
				set;
			} = new OpcionesSeeders();

			/// <summary>
			/// Opciones para cargar un certificado.
			/// </summary>
			public class OpcionesCertificado
			{
				/// <summary>
				/// Obtiene o establece los datos del certificado en formato Base64.
				/// </summary>
				public String? Datos { get; set; }
				/// <summary>
				/// Obtiene o establece la ruta del archivo del certificado.
				/// </summary>
				public String? Ruta { get; set; }
				/// <summary>
				/// Obtiene o establece la contraseña del certificado.
				/// </summary>
				public String? Password { get; set; }
			} // class OpcionesCertificado

			/// <summary>
			/// Opciones de los seeders.
			/// </summary>
			public class OpcionesSeeders
			{
				/// <summary>
				/// Obtiene o establece las opciones del seeder del front principal.
				/// </summary>
				public OpcionesSeederFrontPrincipal ClienteFront
				{
					get;
					set;
				} = new OpcionesSeederFrontPrincipal();
			} // class OpcionesSeeders

			/// <summary>
			/// Opciones de Dalrazo Identity.
			/// </summary>
			public class OpcionesDalrazoIdentity : OpcionesProveedorIdentidad
			{
				/// <summary>
				/// Obtiene o establece el emisor.
				/// </summary>
				public String? Emisor { get; set; }
				/// <summary>
				/// Obtiene o establece la url de configuración.
				/// </summary>
				public String? UrlConfiguracion { get; set; }
			} // class OpcionesDalrazoIdentity

			/// <summary>
			/// Opciones de proveedores de identidad.
			/// </summary>
			public class OpcionesProveedoresIdentidad
			{
				/// <summary>
				/// Opciones de Dalrazo Identity.
				/// </summary>
				public OpcionesDalrazoIdentity? DalrazoIdentity { get; set; }
				/// <summary>
				/// Opciones de Google.
				/// </summary>
				public OpcionesProveedorIdentidad? Google { get; set; }
			} // class OpcionesProveedoresIdentidad
			
			/// <summary>
			/// Opciones de un proveedor de identidad.
			/// </summary>
			public class OpcionesProveedorIdentidad
			{
				/// <summary>
				/// Obtiene o establece el identificador de cliente.
				/// </summary>
				public String? IdCliente { get; set; }
				/// <summary>
				/// Obtiene o establece el secreto de cliente.
				/// </summary>
				public String? SecretoCliente { get; set; }
				/// <summary>
				/// Obtiene o establece la URI de redirección.
				/// </summary>
				public String? UriRedireccion { get; set; }
			} // class OpcionesProveedorIdentidad
			
			/// <summary>
			/// Opciones de los endpoints de OpenIdConnect.
			/// </summary>
			public class OpcionesEndpoints
			{
				/// <summary>
				/// Obtiene o establece la etiqueta de los endpoints.
				/// </summary>
				public String? Etiqueta { get; set; }
				/// <summary>
				/// Obtiene o establece la etiqueta de los endpoints de la gestión de aplicaciones.
				/// </summary>
				public String? EtiquetaAplicaciones { get; set; }
				/// <summary>
				/// Obtiene o establece la etiqueta de los endpoints de la gestión de sesiones.
				/// </summary>
				public String? EtiquetaSesiones { get; set; }
				/// <summary>
				/// Obtiene o establece la etiqueta de los endpoints de la gestión de autorizaciones.
				/// </summary>
				public String? EtiquetaAutorizaciones { get; set; }
				/// <summary>
				/// Obtiene o establece el prefijo de la ruta de los endpoints.
				/// </summary>
				public String? Prefijo { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita el endpoint para obtención de tokens.
				/// </summary>
				public Boolean DehabilitarToken { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita el endpoint para autorización.
				/// </summary>
				public Boolean DeshabilitarAuthorize { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita el endpoint para cierre de sesión.
				/// </summary>
				public Boolean DeshabilitarLogout { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita el endpoint para obtención de datos del usuario.
				/// </summary>
				public Boolean DeshabilitarUserInfo { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita los endpoint de para backchannel logout.
				/// </summary>
				public Boolean DeshabilitarBackchannelLogout { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita el endpoint para la redirección a Identity.
				/// </summary>
				public Boolean DeshabilitarOauthLogin { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita el endpoint para consultar lista de los proveedores de autenticación disponibles.
				/// </summary>
				public Boolean DeshabilitarProviders { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita el endpoint para la recepción del código de autorización desde los proveedores de autenticación disponibles.
				/// </summary>
				public Boolean DeshabilitarOauthLoginCallback { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita la gestión de aplicaciones.
				/// </summary>
				public Boolean DeshabilitarGestionDeAplicaciones { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita la gestión de autorizaciones.
				/// </summary>
				public Boolean DeshabilitarGestionDeAutorizaciones { get; set; }
				/// <summary>
				/// Obtiene o establece si se deshabilita la gestión de sesiones.
				/// </summary>
				public Boolean DeshabilitarGestionDeSesiones { get; set; }
			} // class OpcionesEndpoints
		} // class OpcionesOpenId
		#endregion
	} // class ConfiguracionesOpenId
} // namespace Dalrazo.Configuraciones
