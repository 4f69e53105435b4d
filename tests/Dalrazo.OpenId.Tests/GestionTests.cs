/*
 * Exercises the example's OData management API over HTTP: applications, authorizations and
 * sessions under /oidc, the caller's own ones under /oidc/yo, and the permission checks around
 * them. ClienteAsync gets a bearer token from the front client's password grant and attaches it to
 * a new HttpClient. Fixture data is seeded through the domain services in a scope of its own,
 * while reads and assertions go through HTTP. The last two classes start the example with a route
 * prefix and disabled session management, or with a delegated non-autonomous client, to check that
 * routes move and that permissions shrink to granted scopes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dalrazo.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.OpenId.Ejemplo;
using Dalrazo.OpenId.Eventos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Servicios.Dominio;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.OpenId.Tests;

/// <summary>
/// La gestión por OData de aplicaciones, autorizaciones y sesiones, y las propias (yo), con sus
/// permisos, sobre el ejemplo arrancado.
/// </summary>
public class GestionTests : IClassFixture<EjemploFactory>
{
	private readonly EjemploFactory _factory;

	public GestionTests(EjemploFactory p_factory)
	{
		_factory = p_factory;
	}

	private async Task<HttpClient> ClienteAsync(string p_email = "admin@ejemplo.local", string p_contrasena = "Admin-1234",
		string p_alcances = "openid oidc yo.oidc")
	{
		var cliente = _factory.CreateClient();
		var tokens = await OpenIdEndpointsTests.PostAsync(cliente, "/oidc/token", new()
		{
			["grant_type"] = "password", ["client_id"] = "front", ["client_secret"] = "secreto-del-front",
			["username"] = p_email, ["password"] = p_contrasena, ["scope"] = p_alcances
		}, p_agente: "gestion/" + p_email.Split('@')[0]);
		cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.GetProperty("access_token").GetString());
		return cliente;
	}

	/// <summary>
	/// Un usuario sin rol, que al crearse recibe los alcances yo.identity y yo.oidc.
	/// </summary>
	private async Task<(HttpClient Cliente, string Id)> UsuarioSinPermisosAsync(string p_email)
	{
		string id;
		using (var ambito = _factory.Services.CreateScope())
		{
			var usuario = new AppUser { UserName = p_email, Email = p_email };
			// The hash is set before creation so that the new user can log in with the password
			// grant at the end.
			usuario.PasswordHash = ambito.ServiceProvider.GetRequiredService<IPasswordHasher<AppUser>>().HashPassword(usuario, "Otro-1234");
			id = (await ambito.ServiceProvider.GetRequiredService<IServicioUsers<AppUser>>().CreateUserAsync(usuario)).Id;
		}
		await using (var contexto = _factory.Contexto())
		{
			var limite = DateTime.UtcNow.AddSeconds(20);
			// Polls for up to 20 seconds because the yo.oidc scope is granted asynchronously after
			// creation, and the login below requests that scope.
			while (!await contexto.Set<UserScope<AppUser>>().AnyAsync(s => s.UserId == id && s.ScopeId == "yo.oidc") && DateTime.UtcNow < limite)
				await Task.Delay(100);
		}
		return (await ClienteAsync(p_email, "Otro-1234", "openid yo.oidc"), id);
	}

	/// <summary>
	/// On a non-success status it fails with the status and body in the message, so an error shows
	/// in the test output rather than as a JSON parse failure.
	/// </summary>
	private static async Task<JsonElement> GetAsync(HttpClient p_cliente, string p_ruta)
	{
		var respuesta = await p_cliente.GetAsync(p_ruta);
		var texto = await respuesta.Content.ReadAsStringAsync();
		Assert.True(respuesta.IsSuccessStatusCode, $"{respuesta.StatusCode}: {texto}");
		return JsonDocument.Parse(texto).RootElement;
	}

	/// <summary>
	/// OData collections wrap their rows in a 'value' array. This returns one string field per row,
	/// Id by default.
	/// </summary>
	private static string[] Ids(JsonElement p_lista, string p_campo = "Id")
		=> p_lista.GetProperty("value").EnumerateArray().Select(e => e.GetProperty(p_campo).GetString()!).ToArray();

	/// <summary>
	/// Seeds a permanent, valid authorization with the openid scope for a user and for the
	/// application found by ClientId, going straight through the services rather than the HTTP API.
	/// </summary>
	private async Task<string> CreaAutorizacionAsync(string p_userId, string p_clientId)
	{
		using var ambito = _factory.Services.CreateScope();
		var servicios = ambito.ServiceProvider;
		var aplicacion = await servicios.GetRequiredService<IServicioApplications<AppUser>>().GetApplications().FirstAsync(a => a.ClientId == p_clientId);
		var autorizacion = await servicios.GetRequiredService<IServicioAuthorizations<AppUser>>().CreateAuthorizationAsync(new Authorization<AppUser>
		{
			ApplicationId = aplicacion.Id, UserId = p_userId, Type = AuthorizationType.Permanent, Status = Status.Valid, CreationDate = DateTimeOffset.UtcNow
		});
		await servicios.GetRequiredService<IServicioAuthorizationScopes<AppUser>>().CreateAuthorizationScopeAsync(
			new AuthorizationScope<AppUser> { AuthorizationId = autorizacion.Id, ScopeId = "openid" });
		return autorizacion.Id;
	}

	[Fact]
	public async Task LasAplicacionesSeListanFiltranCreanEditanYBorran()
	{
		var cliente = await ClienteAsync();
		// The request body uses the API's Spanish field names and enum values.
		var alta = await cliente.PostAsJsonAsync("/oidc/aplicaciones", new
		{
			TipoAplicacion = "Autonoma", IdCliente = "gestionada", TipoCliente = "Confidencial", Nombre = "Gestionada"
		});
		Assert.Equal(HttpStatusCode.Created, alta.StatusCode);
		var creada = await alta.Content.ReadFromJsonAsync<JsonElement>();
		var id = creada.GetProperty("Id").GetString()!;
		// A confidential application gets a generated secret, returned on creation with the OIDC-
		// prefix. Creation also creates a backing user, whose id comes back as IdUsuario and is
		// checked next.
		Assert.StartsWith("OIDC-", creada.GetProperty("SecretoCliente").GetString());
		await using (var contexto = _factory.Contexto())
			Assert.True(await contexto.Set<AppUser>().AnyAsync(u => u.Id == creada.GetProperty("IdUsuario").GetString()));

		// With $select=IdCliente only that field comes back, which is why Ids reads it instead of
		// Id.
		Assert.Equal(["gestionada"], Ids(await GetAsync(cliente, "/oidc/aplicaciones?$filter=IdCliente eq 'gestionada'"), "IdCliente"));
		Assert.Equal(["gestionada"], Ids(await GetAsync(cliente, "/oidc/aplicaciones?$orderby=IdCliente desc&$top=1&$select=IdCliente"), "IdCliente"));
		Assert.Equal("Gestionada", (await GetAsync(cliente, $"/oidc/aplicaciones/{id}")).GetProperty("Nombre").GetString());

		var editada = await cliente.PutAsJsonAsync($"/oidc/aplicaciones/{id}", new
		{
			TipoAplicacion = "Autonoma", IdCliente = "gestionada", TipoCliente = "Confidencial", Nombre = "Editada"
		});
		Assert.Equal(HttpStatusCode.OK, editada.StatusCode);
		Assert.Equal("Editada", (await GetAsync(cliente, $"/oidc/aplicaciones/{id}")).GetProperty("Nombre").GetString());

		// Una edición hecha sobre una copia leída antes de otra edición se rechaza.
		using (var ambitoA = _factory.Services.CreateScope())
		using (var ambitoB = _factory.Services.CreateScope())
		{
			// Two scopes give two independent services, so copiaA and copiaB are separate reads of
			// the same row.
			var servicioA = ambitoA.ServiceProvider.GetRequiredService<IServicioApplications<AppUser>>();
			var servicioB = ambitoB.ServiceProvider.GetRequiredService<IServicioApplications<AppUser>>();
			var copiaA = (await servicioA.GetApplicationAsync(id))!;
			var copiaB = (await servicioB.GetApplicationAsync(id))!;
			copiaA.DisplayName = "Primera";
			await servicioA.UpdateApplicationAsync(copiaA);
			copiaB.DisplayName = "Atrasada";
			// The second update, made from a copy read before the first was saved, must throw; the
			// test leaves the exception type open.
			await Assert.ThrowsAnyAsync<Exception>(() => servicioB.UpdateApplicationAsync(copiaB));
		}
		// The first edit is the one that persisted.
		Assert.Equal("Primera", (await GetAsync(cliente, $"/oidc/aplicaciones/{id}")).GetProperty("Nombre").GetString());

		// After a successful delete, the same id answers 404.
		Assert.Equal(HttpStatusCode.NoContent, (await cliente.DeleteAsync($"/oidc/aplicaciones/{id}")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync($"/oidc/aplicaciones/{id}")).StatusCode);
	}

	[Fact]
	public async Task LasConsultasFiltranYOrdenanFueraDelSelect_PorEnumeradosYExpandenElUsuario()
	{
		var cliente = await ClienteAsync();
		await cliente.PostAsJsonAsync("/oidc/aplicaciones", new
		{
			TipoAplicacion = "Autonoma", IdCliente = "consulta-a", TipoCliente = "Confidencial", Nombre = "Consulta A"
		});
		await cliente.PostAsJsonAsync("/oidc/aplicaciones", new
		{
			TipoAplicacion = "NoAutonoma", IdCliente = "consulta-b", TipoCliente = "Publico", Nombre = "Consulta B",
			UrisRedireccionAutorizacion = new[] { "http://127.0.0.1/b" }
		});
		// A second admin login that is then logged out leaves a revoked session, so the state loop
		// below finds both Valida and Revocada rows.
		var cerrada = await ClienteAsync();
		await OpenIdEndpointsTests.PostAsync(cerrada, "/oidc/logout", new(), p_esperado: HttpStatusCode.NoContent);

		// The filter uses Nombre while $select keeps only IdCliente, so filtering and sorting must
		// work on fields left out of the projection.
		Assert.Equal(["consulta-b"], Ids(await GetAsync(cliente, "/oidc/aplicaciones?$filter=contains(Nombre,'Consulta B')&$select=IdCliente"), "IdCliente"));
		Assert.Equal(["consulta-b", "consulta-a"], Ids(await GetAsync(cliente,
			"/oidc/aplicaciones?$filter=startswith(IdCliente,'consulta-')&$orderby=Nombre desc&$select=IdCliente"), "IdCliente"));
		// Enum properties are filtered by their API names as strings.
		Assert.Equal(["consulta-b"], Ids(await GetAsync(cliente,
			"/oidc/aplicaciones?$filter=TipoAplicacion eq 'NoAutonoma' and TipoCliente eq 'Publico'&$select=IdCliente"), "IdCliente"));
		foreach (var estado in new[] { "Valida", "Revocada" })
		{
			// With only Estado selected, every returned row must carry the filtered state, and at
			// least one row must exist for each state.
			var sesiones = Ids(await GetAsync(cliente, $"/oidc/sesiones?$filter=Estado eq '{estado}'&$select=Estado"), "Estado");
			Assert.NotEmpty(sesiones);
			Assert.All(sesiones, e => Assert.Equal(estado, e));
		}

		// $expand with a nested $select loads only the email of each session's user.
		var usuarios = (await GetAsync(cliente, "/oidc/sesiones?$expand=Usuario($select=Email)&$select=Id")).GetProperty("value").EnumerateArray();
		Assert.Contains(usuarios, s => s.GetProperty("Usuario").GetProperty("Email").GetString() == "admin@ejemplo.local");
		// Expanding Usuario on an application returns the same user whose id is in IdUsuario.
		var aplicacion = (await GetAsync(cliente, "/oidc/aplicaciones?$filter=IdCliente eq 'consulta-a'&$expand=Usuario")).GetProperty("value")[0];
		Assert.Equal(aplicacion.GetProperty("IdUsuario").GetString(), aplicacion.GetProperty("Usuario").GetProperty("Id").GetString());
	}

	[Fact]
	public async Task LasAutorizacionesSeGestionan_YLasPropiasSoloLasDelUsuario()
	{
		// Both authorizations use the front client: one for admin and one for the user without
		// roles.
		var admin = await ClienteAsync();
		var (otro, otroId) = await UsuarioSinPermisosAsync("otro-autorizaciones@ejemplo.local");
		// Admin's id is the sub claim returned by userinfo.
		var adminId = (await GetAsync(admin, "/oidc/userinfo")).GetProperty("sub").GetString()!;
		var deAdmin = await CreaAutorizacionAsync(adminId, "front");
		var deOtro = await CreaAutorizacionAsync(otroId, "front");

		Assert.Contains(deOtro, Ids(await GetAsync(admin, "/oidc/autorizaciones")));
		Assert.Equal("openid", (await GetAsync(admin, $"/oidc/autorizaciones/{deOtro}?$expand=Alcances"))
			.GetProperty("Alcances")[0].GetProperty("Id").GetString());
		// The /oidc/yo route returns only the caller's own authorizations: exactly deOtro, never
		// deAdmin.
		Assert.Equal([deOtro], Ids(await GetAsync(otro, "/oidc/yo/autorizaciones")));
		Assert.Equal(deOtro, (await GetAsync(otro, $"/oidc/yo/autorizaciones/{deOtro}")).GetProperty("Id").GetString());

		// Another user's authorization answers 404 rather than 403. Deleting it must not succeed,
		// whatever status comes back.
		Assert.Equal(HttpStatusCode.NotFound, (await otro.GetAsync($"/oidc/yo/autorizaciones/{deAdmin}")).StatusCode);
		Assert.NotEqual(HttpStatusCode.NoContent, (await otro.DeleteAsync($"/oidc/yo/autorizaciones/{deAdmin}")).StatusCode);
		Assert.Equal(HttpStatusCode.NoContent, (await otro.DeleteAsync($"/oidc/yo/autorizaciones/{deOtro}")).StatusCode);
		// The global route lets admin delete any authorization; after that the id answers 404.
		Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/oidc/autorizaciones/{deAdmin}")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/oidc/autorizaciones/{deAdmin}")).StatusCode);
	}

	[Fact]
	public async Task LasSesionesSeGestionan_YAlBorrarlaSePublicaSuCierre()
	{
		var admin = await ClienteAsync();
		// Finds the session that ClienteAsync opened, by its 'gestion/admin' agent; expanding
		// GeoLocalizacion includes the location stored for it.
		var propias = await GetAsync(admin, "/oidc/yo/sesiones?$expand=GeoLocalizacion");
		var sesion = propias.GetProperty("value").EnumerateArray().First(s => s.GetProperty("AgenteDeUsuario").GetString() == "gestion/admin");
		Assert.Equal("Mountain View", sesion.GetProperty("GeoLocalizacion").GetProperty("Ciudad").GetString());
		var id = sesion.GetProperty("Id").GetString()!;
		Assert.Contains(id, Ids(await GetAsync(admin, "/oidc/sesiones")));
		Assert.Equal(id, (await GetAsync(admin, $"/oidc/sesiones/{id}")).GetProperty("Id").GetString());

		var cerradas = new List<string>();
		// The subscription lives until the end of the test method and is in place before the
		// delete.
		using var suscripcion = _factory.Services.GetRequiredService<IBrokerEventosInternos>()
			.Suscribe<EventoSessionClosed>(e => { lock (cerradas) cerradas.Add(e.Contenido.Id); return ValueTask.CompletedTask; });
		Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/oidc/sesiones/{id}")).StatusCode);

		// The check does not wait, so the closed-session event must have reached the handler by
		// the time the DELETE answers.
		Assert.Contains(id, cerradas);
		Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/oidc/sesiones/{id}")).StatusCode);
	}

	[Fact]
	public async Task SinPermisoDa403_UnCuerpoInvalidoDa400_YUnIdDesconocido404()
	{
		// The user without roles still holds yo.oidc, so the global list answers 403 while its own
		// sessions answer 200.
		var (sinPermisos, _) = await UsuarioSinPermisosAsync("sin-permisos@ejemplo.local");
		var admin = await ClienteAsync();

		Assert.Equal(HttpStatusCode.Forbidden, (await sinPermisos.GetAsync("/oidc/aplicaciones")).StatusCode);
		Assert.Equal(HttpStatusCode.OK, (await sinPermisos.GetAsync("/oidc/yo/sesiones")).StatusCode);
		// A body missing IdCliente answers 400.
		Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/oidc/aplicaciones", new { TipoAplicacion = "Autonoma", TipoCliente = "Confidencial" })).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/oidc/aplicaciones/no-existe")).StatusCode);
	}
}

/// <summary>
/// El ejemplo con otro prefijo de rutas y la gestión de sesiones deshabilitada.
/// </summary>
public class EjemploConOpcionesFactory : EjemploFactory
{
	/// <summary>
	/// These keys add to the base settings. The prefix moves the routes from /oidc to /auth, and
	/// session management is switched off.
	/// </summary>
	protected override void ConfigureWebHost(IWebHostBuilder p_builder)
	{
		base.ConfigureWebHost(p_builder);
		p_builder.UseSetting("OpenId:Endpoints:Prefijo", "auth");
		p_builder.UseSetting("OpenId:Endpoints:DeshabilitarGestionDeSesiones", "true");
	}
}

public class OpcionesDeEndpointsTests(EjemploConOpcionesFactory p_factory) : IClassFixture<EjemploConOpcionesFactory>
{
	[Fact]
	public async Task ElPrefijoMueveLasRutasYDeshabilitarQuitaLaSuya()
	{
		var cliente = p_factory.CreateClient();
		var tokens = await OpenIdEndpointsTests.PostAsync(cliente, "/auth/token", new()
		{
			["grant_type"] = "password", ["client_id"] = "front", ["client_secret"] = "secreto-del-front",
			["username"] = "admin@ejemplo.local", ["password"] = "Admin-1234", ["scope"] = "openid oidc"
		});
		cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.GetProperty("access_token").GetString());

		Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/auth/aplicaciones")).StatusCode);
		// The old /oidc prefix no longer answers, and the sessions route is gone under the new
		// prefix too.
		Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync("/oidc/aplicaciones")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync("/auth/sesiones")).StatusCode);
	}
}

/// <summary>
/// El LoaderContextoUsuario de OpenId: con el token de un cliente no autónomo, los permisos del
/// usuario se limitan a los alcances que le concedió de forma permanente.
/// </summary>
public class PermisosDeClienteTests(EjemploFactory p_factory) : IClassFixture<EjemploFactory>
{
	[Fact]
	public async Task UnClienteNoAutonomoSoloTieneLosPermisosQueElUsuarioLeConcedio()
	{
		const string email = "delegado@ejemplo.local";
		// Seeds a user with a known password and a confidential non-autonomous client; the secret
		// passed on creation is the one used later at the token endpoint.
		using (var ambito = p_factory.Services.CreateScope())
		{
			var servicios = ambito.ServiceProvider;
			var usuario = new AppUser { UserName = email, Email = email };
			usuario.PasswordHash = servicios.GetRequiredService<IPasswordHasher<AppUser>>().HashPassword(usuario, "Delegado-1234");
			var userId = (await servicios.GetRequiredService<IServicioUsers<AppUser>>().CreateUserAsync(usuario)).Id;
			var aplicacion = await servicios.GetRequiredService<IServicioApplications<AppUser>>().CreateApplicationAsync(new Application<AppUser>
			{
				ClientId = "delegada", ApplicationType = ApplicationType.NonAutonomous, ClientType = ClientType.Confidential,
				RedirectUris = ["http://127.0.0.1/delegada"]
			}, "secreto-delegada");
			// Waits until both the user and the application's backing user hold their two initial
			// scopes, then gives the backing user yo.oidc.sesiones.view as well.
			await EventosTests.AlcancesAsync(p_factory, userId, 2);
			await EventosTests.AlcancesAsync(p_factory, aplicacion.UserId!, 2);
			await servicios.GetRequiredService<IServicioUserScopes<AppUser>>().CreateUserScopeAsync(
				new UserScope<AppUser> { UserId = aplicacion.UserId!, ScopeId = "yo.oidc.sesiones.view" });
		}
		var cliente = p_factory.CreateClient();
		var front = (await OpenIdEndpointsTests.PostAsync(cliente, "/oidc/token", new()
		{
			["grant_type"] = "password", ["client_id"] = "front", ["client_secret"] = "secreto-del-front",
			["username"] = email, ["password"] = "Delegado-1234", ["scope"] = "openid yo.oidc"
		}, p_agente: "permisos/front")).GetProperty("access_token").GetString()!;
		// With the first-party front token the user can read its own authorizations; this is the
		// baseline for the 403 at the end.
		using (var peticion = new HttpRequestMessage(HttpMethod.Get, "/oidc/yo/autorizaciones"))
		{
			peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", front);
			Assert.Equal(HttpStatusCode.OK, (await cliente.SendAsync(peticion)).StatusCode);
		}

		// The authorize call is made with the front token as bearer and user_consent true. It
		// answers with JSON whose redirectUri carries the code in its query string.
		var retorno = new Uri((await OpenIdEndpointsTests.PostAsync(cliente, "/oidc/authorize", new()
		{
			["client_id"] = "delegada", ["response_type"] = "code", ["redirect_uri"] = "http://127.0.0.1/delegada",
			["scope"] = "openid yo.oidc.sesiones.view", ["state"] = "e", ["user_consent"] = "true",
			["code_challenge"] = "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", ["code_challenge_method"] = "S256"
		}, front)).GetProperty("redirectUri").GetString()!);
		// Exchanges the code; under PKCE with S256, the code_verifier must match the
		// code_challenge sent to /oidc/authorize.
		var delegado = (await OpenIdEndpointsTests.PostAsync(cliente, "/oidc/token", new()
		{
			["grant_type"] = "authorization_code", ["client_id"] = "delegada", ["client_secret"] = "secreto-delegada",
			["code"] = System.Web.HttpUtility.ParseQueryString(retorno.Query)["code"]!, ["redirect_uri"] = "http://127.0.0.1/delegada",
			["code_verifier"] = "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"
		})).GetProperty("access_token").GetString()!;
		// From here on, every request uses the delegated token.
		cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", delegado);

		// The delegated token reaches the caller's sessions, whose scope was consented to, but not
		// the authorizations the front token could read: permissions are cut to the granted
		// scopes.
		Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/oidc/yo/sesiones")).StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, (await cliente.GetAsync("/oidc/yo/autorizaciones")).StatusCode);
	}
}
