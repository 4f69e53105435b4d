/*
 * Integration tests that drive the running sample's OpenID endpoints over HTTP through a shared
 * EjemploFactory, checking both the JSON responses and the database rows they leave behind.
 * PostAsync is the common path: it posts a form, asserts the status code and parses the body.
 * PasswordAsync and ActivoAsync build on it to log in and to introspect tokens. Tests that inspect
 * sessions tag their requests with a distinct user agent, because the fixture's database is shared
 * between tests and SesionAsync picks sessions by agent.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Ejemplo;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Servicios.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.OpenId.Tests;

/// <summary>
/// Los endpoints OpenID del ejemplo arrancado, por HTTP.
/// </summary>
public class OpenIdEndpointsTests : IClassFixture<EjemploFactory>
{
	private readonly EjemploFactory _factory;
	private readonly HttpClient _cliente;

	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own client and default
	/// headers set on it do not carry over.
	/// </summary>
	public OpenIdEndpointsTests(EjemploFactory p_factory)
	{
		_factory = p_factory;
		_cliente = p_factory.CreateClient();
	}

	/// <summary>
	/// Posts p_form as URL-encoded content with a fixed User-Ip header and the given user agent,
	/// plus an optional bearer token, then asserts the expected status code.
	/// </summary>
	internal static async Task<JsonElement> PostAsync(HttpClient p_cliente, string p_ruta, Dictionary<string, string> p_form,
		string? p_bearer = null, HttpStatusCode p_esperado = HttpStatusCode.OK, string p_agente = "pruebas/1.0")
	{
		using var peticion = new HttpRequestMessage(HttpMethod.Post, p_ruta) { Content = new FormUrlEncodedContent(p_form) };
		peticion.Headers.Add("User-Ip", "8.8.8.8");
		peticion.Headers.UserAgent.ParseAdd(p_agente);
		if (p_bearer != null) peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", p_bearer);
		var respuesta = await p_cliente.SendAsync(peticion);
		var texto = await respuesta.Content.ReadAsStringAsync();
		// The failure message carries the actual status and body, so an unexpected OAuth error
		// shows up in the test output.
		Assert.True(p_esperado == respuesta.StatusCode, $"{respuesta.StatusCode}: {texto}");
		// An empty body, as from logout's 204, yields a default JsonElement. Otherwise Clone
		// detaches the root from its document so it stays valid on its own.
		return texto.Length == 0 ? default : JsonDocument.Parse(texto).RootElement.Clone();
	}

	/// <summary>
	/// Logs in with the password grant as the front client and returns the token response. Passing
	/// another password together with p_esperado exercises the failure path.
	/// </summary>
	internal static Task<JsonElement> PasswordAsync(HttpClient p_cliente, string p_contrasena = "Admin-1234",
		HttpStatusCode p_esperado = HttpStatusCode.OK, string p_agente = "pruebas/1.0")
		=> PostAsync(p_cliente, "/oidc/token", new()
		{
			["grant_type"] = "password", ["client_id"] = "front", ["client_secret"] = "secreto-del-front",
			["username"] = "admin@ejemplo.local", ["password"] = p_contrasena, ["scope"] = "openid offline_access oidc"
		}, null, p_esperado, p_agente);

	/// <summary>
	/// Registers a confidential application through IServicioApplications in its own DI scope. The
	/// returned entity's UserId is what the consent test waits on.
	/// </summary>
	private async Task<Application<AppUser>> CreaAplicacionAsync(string p_clientId, ApplicationType p_tipo, string p_secreto, params string[] p_redirecciones)
	{
		using var ambito = _factory.Services.CreateScope();
		return await ambito.ServiceProvider.GetRequiredService<IServicioApplications<AppUser>>().CreateApplicationAsync(new Application<AppUser>
		{
			ClientId = p_clientId, DisplayName = p_clientId, ApplicationType = p_tipo, ClientType = ClientType.Confidential,
			RedirectUris = p_redirecciones
		}, p_secreto);
	}

	/// <summary>
	/// La sesión más reciente abierta con el agente de usuario p_agente.
	/// </summary>
	private async Task<Session<AppUser>> SesionAsync(string p_agente)
	{
		await using var contexto = _factory.Contexto();
		// FirstAsync throws if no session has that agent. This is why each test that checks
		// sessions uses its own agent string.
		return await contexto.Set<Session<AppUser>>().Where(s => s.UserAgent == p_agente).OrderByDescending(s => s.CreationDate).FirstAsync();
	}

	[Fact]
	public async Task ElDescubrimientoYLasClavesResponden()
	{
		var configuracion = JsonDocument.Parse(await _cliente.GetStringAsync("/.well-known/openid-configuration")).RootElement;
		Assert.EndsWith("/oidc/token", configuracion.GetProperty("token_endpoint").GetString());
		// Quien no es un proxy conocido no cambia las direcciones publicadas con X-Forwarded-*.
		using (var reenviada = new HttpRequestMessage(HttpMethod.Get, "/.well-known/openid-configuration"))
		{
			// The header is sent to the same endpoint, and the published token endpoint must come
			// back unchanged.
			reenviada.Headers.Add("X-Forwarded-Prefix", "otra");
			var respuesta = JsonDocument.Parse(await (await _cliente.SendAsync(reenviada)).Content.ReadAsStringAsync()).RootElement;
			Assert.Equal(configuracion.GetProperty("token_endpoint").GetString(), respuesta.GetProperty("token_endpoint").GetString());
		}
		var jwks = JsonDocument.Parse(await _cliente.GetStringAsync("/.well-known/jwks")).RootElement;
		// At least one signing key must be published.
		Assert.NotEmpty(jwks.GetProperty("keys").EnumerateArray());
	}

	[Fact]
	public async Task ElGrantDeContrasenaDaTokensYAbreSesionConAgenteYGeolocalizacion_YUnaContrasenaMalaDaError()
	{
		var tokens = await PasswordAsync(_cliente, p_agente: "pruebas/contrasena");
		Assert.False(string.IsNullOrEmpty(tokens.GetProperty("refresh_token").GetString()));
		var sesion = await SesionAsync("pruebas/contrasena");
		Assert.Equal(Status.Valid, sesion.Status);
		// PostAsync always sends the same User-Ip, and the session is expected to carry Mountain
		// View as its city.
		Assert.Equal("Mountain View", sesion.GeoLocation.City);

		// A wrong password must give 401 with error access_denied, not a generic failure.
		var error = await PasswordAsync(_cliente, "otra", HttpStatusCode.Unauthorized);
		Assert.Equal("access_denied", error.GetProperty("error").GetString());
	}

	[Fact]
	public async Task ElRefrescoDaTokensNuevosYMueveLaActividadDeLaSesion()
	{
		var tokens = await PasswordAsync(_cliente, p_agente: "pruebas/refresco");
		// The activity is read before refreshing so the second read can be compared with it.
		var antes = (await SesionAsync("pruebas/refresco")).LastActivity;

		var nuevos = await PostAsync(_cliente, "/oidc/token", new()
		{
			["grant_type"] = "refresh_token", ["client_id"] = "front", ["client_secret"] = "secreto-del-front",
			["refresh_token"] = tokens.GetProperty("refresh_token").GetString()!
		});

		Assert.NotEqual(tokens.GetProperty("access_token").GetString(), nuevos.GetProperty("access_token").GetString());
		// A strict greater-than: the refresh must update the session row that the password grant
		// opened.
		Assert.True((await SesionAsync("pruebas/refresco")).LastActivity > antes);
	}

	[Fact]
	public async Task LasCredencialesDeClienteYLasPersonificadasDanTokens()
	{
		// An Autonomous application gets tokens for itself through client_credentials.
		await CreaAplicacionAsync("autonoma", ApplicationType.Autonomous, "secreto-autonoma");
		// An OwnedAutonomous application uses the personated grant below, which also names a user
		// with username.
		await CreaAplicacionAsync("propia", ApplicationType.OwnedAutonomous, "secreto-propia");

		var propios = await PostAsync(_cliente, "/oidc/token", new()
		{
			["grant_type"] = "client_credentials", ["client_id"] = "autonoma", ["client_secret"] = "secreto-autonoma"
		});
		var personificados = await PostAsync(_cliente, "/oidc/token", new()
		{
			["grant_type"] = ConstantesOpenId.GrantTypes.PersonatedClientCredentials, ["client_id"] = "propia",
			["client_secret"] = "secreto-propia", ["username"] = "admin@ejemplo.local"
		});

		Assert.False(string.IsNullOrEmpty(propios.GetProperty("access_token").GetString()));
		Assert.False(string.IsNullOrEmpty(personificados.GetProperty("access_token").GetString()));
	}

	[Fact]
	public async Task LaAutorizacionPideConsentimientoYConElDaUnCodigoQueSeCanjea()
	{
		var aplicacion = await CreaAplicacionAsync("recibos", ApplicationType.NonAutonomous, "secreto-recibos", "http://127.0.0.1/callback");
		await using (var contexto = _factory.Contexto())
		{
			// Polls every 100 ms for up to 20 seconds until the application's user holds the scope
			// requested below. The loop ends either way, so if the row never appears the authorize
			// calls fail later instead of here.
			var limite = DateTime.UtcNow.AddSeconds(20);
			while (!await contexto.Set<UserScope<AppUser>>().AnyAsync(s => s.UserId == aplicacion.UserId && s.ScopeId == "yo.identity.perfiles.view")
				&& DateTime.UtcNow < limite)
				await Task.Delay(100);
		}
		var bearer = (await PasswordAsync(_cliente)).GetProperty("access_token").GetString()!;
		// Builds the authorize form, which differs only in user_consent. It also carries a PKCE
		// S256 challenge whose verifier is sent when the code is redeemed.
		Dictionary<string, string> Peticion(bool p_consentimiento) => new()
		{
			["client_id"] = "recibos", ["response_type"] = "code", ["redirect_uri"] = "http://127.0.0.1/callback",
			["scope"] = "openid yo.identity.perfiles.view", ["state"] = "xyz", ["user_consent"] = p_consentimiento.ToString(),
			["code_challenge"] = "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", ["code_challenge_method"] = "S256"
		};

		// Without consent the endpoint answers 400 consent_required and lists the scopes to
		// approve, each with an id.
		var consentimiento = await PostAsync(_cliente, "/oidc/authorize", Peticion(false), bearer, HttpStatusCode.BadRequest);
		Assert.Equal("consent_required", consentimiento.GetProperty("error").GetString());
		Assert.Contains(consentimiento.GetProperty("scopes").EnumerateArray(), s => s.GetProperty("id").GetString() == "yo.identity.perfiles.view");

		// With consent the response is a 200 JSON body whose redirectUri holds the code in its
		// query string, not an HTTP redirect.
		var redireccion = new Uri((await PostAsync(_cliente, "/oidc/authorize", Peticion(true), bearer)).GetProperty("redirectUri").GetString()!);
		var codigo = System.Web.HttpUtility.ParseQueryString(redireccion.Query)["code"];
		// Redeeming the code needs the same redirect_uri and the verifier matching the earlier
		// challenge.
		var tokens = await PostAsync(_cliente, "/oidc/token", new()
		{
			["grant_type"] = "authorization_code", ["client_id"] = "recibos", ["client_secret"] = "secreto-recibos", ["code"] = codigo!,
			["redirect_uri"] = "http://127.0.0.1/callback", ["code_verifier"] = "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"
		});
		Assert.False(string.IsNullOrEmpty(tokens.GetProperty("access_token").GetString()));
	}

	[Fact]
	public async Task UserinfoYProveedoresResponden()
	{
		var bearer = (await PasswordAsync(_cliente)).GetProperty("access_token").GetString()!;
		// Set on the client's defaults because both GET calls below need the bearer token.
		_cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

		var userinfo = JsonDocument.Parse(await _cliente.GetStringAsync("/oidc/userinfo")).RootElement;
		var proveedores = JsonDocument.Parse(await _cliente.GetStringAsync("/oidc/providers")).RootElement;

		Assert.Equal("admin@ejemplo.local", userinfo.GetProperty("email").GetString());
		Assert.Equal(JsonValueKind.Array, proveedores.ValueKind);
	}

	[Fact]
	public async Task ElLogoutRevocaLaSesionYSusTokens()
	{
		var tokens = await PasswordAsync(_cliente, p_agente: "pruebas/logout");
		var bearer = tokens.GetProperty("access_token").GetString()!;

		// Logout takes an empty form and answers 204, so the returned element is ignored.
		await PostAsync(_cliente, "/oidc/logout", new(), bearer, HttpStatusCode.NoContent);

		Assert.Equal(Status.Revoked, (await SesionAsync("pruebas/logout")).Status);
		var refresco = await PostAsync(_cliente, "/oidc/token", new()
		{
			["grant_type"] = "refresh_token", ["client_id"] = "front", ["client_secret"] = "secreto-del-front",
			["refresh_token"] = tokens.GetProperty("refresh_token").GetString()!
		}, p_esperado: HttpStatusCode.BadRequest);
		// After logout, the refresh token from that session is refused with invalid_grant.
		Assert.Equal("invalid_grant", refresco.GetProperty("error").GetString());
		// The access token is also reported inactive by introspection.
		Assert.False(await ActivoAsync(_cliente, bearer));
	}

	/// <summary>
	/// Asks the introspection endpoint about a token, authenticating as the front client, and
	/// returns its active flag.
	/// </summary>
	internal static async Task<bool> ActivoAsync(HttpClient p_cliente, string p_token)
		=> (await PostAsync(p_cliente, "/oidc/token/introspect", new()
		{
			["client_id"] = "front", ["client_secret"] = "secreto-del-front", ["token"] = p_token
		})).GetProperty("active").GetBoolean();

	[Fact]
	public async Task LaRevocacionInvalidaElTokenDeRefresco()
	{
		var refresco = (await PasswordAsync(_cliente)).GetProperty("refresh_token").GetString()!;
		// Revocation uses the refresh_token hint and must answer 200; afterwards introspection
		// must report the token inactive.
		await PostAsync(_cliente, "/oidc/token/revoke", new()
		{
			["client_id"] = "front", ["client_secret"] = "secreto-del-front", ["token"] = refresco, ["token_type_hint"] = "refresh_token"
		});

		Assert.False(await ActivoAsync(_cliente, refresco));
	}
}
