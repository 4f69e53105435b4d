/*
 * Runs two copies of the example on loopback ports: one is the "dalrazo" identity provider, the
 * other logs in through it. The fixture starts the provider and registers the local instance there
 * as a confidential client with its callback and back-channel logout addresses. It then configures
 * the local instance against the provider's discovery document and starts it. Tests walk through
 * the authorization-code login by hand with HttpClient, check the user and session created
 * locally, and confirm that logging out at the provider revokes that session. Helpers from
 * OpenIdEndpointsTests and EventosTests handle the token and form requests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.OpenId.Ejemplo;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Servicios.Dominio;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.OpenId.Tests;

/// <summary>
/// Dos instancias del ejemplo en loopback: el proveedor "dalrazo" y la local que lo registra.
/// </summary>
public class DosInstanciasFixture : IAsyncLifetime
{
	public EjemploFactory Proveedor { get; } = new();
	public EjemploFactory Local { get; } = new();

	/// <summary>
	/// Dirección de la instancia local, la de sus URIs de redirección.
	/// </summary>
	public Uri UrlLocal { get; private set; } = null!;

	public async Task InitializeAsync()
	{
		// Both ports are chosen before either server starts, because each instance's settings need
		// the other's address.
		var puertoProveedor = EjemploFactory.PuertoLibre();
		var puertoLocal = EjemploFactory.PuertoLibre();
		var local = $"http://127.0.0.1:{puertoLocal}";
		UrlLocal = new Uri(local);
		// The provider's issuer is set to the same address the local settings use for it, before
		// its server starts.
		Proveedor.Ajustes["OpenId:Emisor"] = $"http://127.0.0.1:{puertoProveedor}/";
		Proveedor.UseKestrel(puertoProveedor);
		Proveedor.StartServer();
		using (var ambito = Proveedor.Services.CreateScope())
		{
			// The redirect and logout URIs use the local address chosen above, so the provider
			// accepts the local callback and knows where to send back-channel logout.
			var aplicacion = await ambito.ServiceProvider.GetRequiredService<IServicioApplications<AppUser>>().CreateApplicationAsync(new Application<AppUser>
			{
				ClientId = "instancia-local", DisplayName = "Instancia local", ApplicationType = ApplicationType.NonAutonomous,
				ClientType = ClientType.Confidential, RedirectUris = [$"{local}/oidc/login/dalrazo/callback"],
				BackchannelLogoutUris = [$"{local}/oidc/logout/dalrazo"]
			}, "secreto-local");
			await EventosTests.AlcancesAsync(Proveedor, aplicacion.UserId!, 2);
		}

		Local.Ajustes["OpenId:Emisor"] = $"{local}/";
		// The issuer, the discovery URL and the credentials must match the provider's address and
		// the client registered above. The redirect URI must match the registered one character
		// for character.
		Local.Ajustes["OpenId:ProveedoresIdentidad:DalrazoIdentity:Emisor"] = $"http://127.0.0.1:{puertoProveedor}/";
		Local.Ajustes["OpenId:ProveedoresIdentidad:DalrazoIdentity:UrlConfiguracion"] = $"http://127.0.0.1:{puertoProveedor}/.well-known/openid-configuration";
		Local.Ajustes["OpenId:ProveedoresIdentidad:DalrazoIdentity:IdCliente"] = "instancia-local";
		Local.Ajustes["OpenId:ProveedoresIdentidad:DalrazoIdentity:SecretoCliente"] = "secreto-local";
		Local.Ajustes["OpenId:ProveedoresIdentidad:DalrazoIdentity:UriRedireccion"] = $"{local}/oidc/login/dalrazo/callback";
		Local.UseKestrel(puertoLocal);
		Local.StartServer();
	}

	public async Task DisposeAsync()
	{
		// The instances are disposed in the reverse order of starting: the local client first,
		// then the provider it depends on.
		await Local.DisposeAsync();
		await Proveedor.DisposeAsync();
	}
}

public class ProveedorExternoTests(DosInstanciasFixture p_instancias) : IClassFixture<DosInstanciasFixture>
{
	/// <summary>
	/// Crea en el proveedor un usuario que la instancia local no conoce y, con él, hace el login
	/// externo completo; devuelve la respuesta del callback y el cliente del proveedor.
	/// </summary>
	private async Task<(JsonElement Tokens, HttpClient Proveedor, HttpClient Local)> LoginExternoAsync(string p_email)
	{
		// The user exists only at the provider, so the local instance first sees it at the
		// callback and has to create it.
		using (var ambito = p_instancias.Proveedor.Services.CreateScope())
		{
			var usuario = new AppUser { UserName = p_email, Email = p_email, EmailConfirmed = true };
			usuario.PasswordHash = ambito.ServiceProvider.GetRequiredService<IPasswordHasher<AppUser>>().HashPassword(usuario, "Externo-1234");
			await ambito.ServiceProvider.GetRequiredService<IServicioUsers<AppUser>>().CreateUserAsync(usuario);
		}
		var local = new HttpClient { BaseAddress = p_instancias.UrlLocal };
		var proveedor = p_instancias.Proveedor.CreateClient();
		local.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
			(await OpenIdEndpointsTests.PasswordAsync(local)).GetProperty("access_token").GetString());
		// A password grant at the provider gives a bearer token for this user, so the later
		// authorize POST runs as them.
		var bearerProveedor = (await OpenIdEndpointsTests.PostAsync(proveedor, "/oidc/token", new()
		{
			["grant_type"] = "password", ["client_id"] = "front", ["client_secret"] = "secreto-del-front",
			["username"] = p_email, ["password"] = "Externo-1234", ["scope"] = "openid"
		})).GetProperty("access_token").GetString()!;
		proveedor.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerProveedor);

		// El cliente OpenIddict correlaciona el callback con la cookie (Secure) que deja el login; un
		// navegador la devuelve a 127.0.0.1 aunque sea HTTP, y aquí se devuelve a mano.
		var login = await local.PostAsync("/oidc/login/dalrazo", new FormUrlEncodedContent(new Dictionary<string, string> { ["state"] = "s", ["scope"] = "openid" }));
		// The login endpoint returns JSON whose redirectUri is the provider's authorization URL,
		// rather than an HTTP redirect.
		var autorizacion = new Uri(JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement.GetProperty("redirectUri").GetString()!);
		// Only the name=value part of each Set-Cookie is sent back; attributes such as Secure and
		// Path are dropped.
		local.DefaultRequestHeaders.Add("Cookie", login.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
		Assert.Equal(proveedor.BaseAddress!.Authority, autorizacion.Authority);
		var parametros = System.Web.HttpUtility.ParseQueryString(autorizacion.Query);
		// Every query parameter of the authorization URL is forwarded as form data, with consent
		// added.
		var formulario = parametros.AllKeys.ToDictionary(k => k!, k => parametros[k]!);
		formulario["user_consent"] = "true";
		// The provider answers with the local callback URL; its query holds what the local
		// callback expects.
		var retorno = new Uri((await OpenIdEndpointsTests.PostAsync(proveedor, "/oidc/authorize", formulario)).GetProperty("redirectUri").GetString()!);
		var callback = System.Web.HttpUtility.ParseQueryString(retorno.Query);

		var tokens = await OpenIdEndpointsTests.PostAsync(local, "/oidc/login/dalrazo/callback",
			callback.AllKeys.ToDictionary(k => k!, k => callback[k]!));
		return (tokens, proveedor, local);
	}

	/// <summary>
	/// SingleAsync assumes one dalrazo session per email, which holds because each test logs in
	/// with its own address.
	/// </summary>
	private async Task<Session<AppUser>> SesionExternaAsync(string p_email)
	{
		await using var contexto = p_instancias.Local.Contexto();
		return await contexto.Set<Session<AppUser>>().Where(s => s.User!.Email == p_email && s.ProviderName == "dalrazo").SingleAsync();
	}

	[Fact]
	public async Task ElLoginExternoAbreSesionDaTokensYCreaAlUsuarioDesconocido()
	{
		var (tokens, _, _) = await LoginExternoAsync("externo@proveedor.local");

		Assert.False(string.IsNullOrEmpty(tokens.GetProperty("access_token").GetString()));
		await using var contexto = p_instancias.Local.Contexto();
		var usuario = await contexto.Set<AppUser>().Include(u => u.Logins).SingleAsync(u => u.Email == "externo@proveedor.local");
		Assert.Equal("dalrazo", Assert.Single(usuario.Logins).LoginProvider);
		Assert.Equal(Status.Valid, (await SesionExternaAsync("externo@proveedor.local")).Status);
	}

	[Fact]
	public async Task ElLogoutDelProveedorRevocaLaSesionLocal_YSeRechazaOtroProveedorOUnaFirmaMala()
	{
		var (tokens, proveedor, local) = await LoginExternoAsync("saliente@proveedor.local");
		var acceso = tokens.GetProperty("access_token").GetString()!;
		Assert.True(await OpenIdEndpointsTests.ActivoAsync(local, acceso));

		// The provider's bearer identifies whose sessions end. Notice reaches the local instance
		// through back-channel logout, so the next loop polls for up to 20 seconds.
		await OpenIdEndpointsTests.PostAsync(proveedor, "/oidc/logout", new(), p_esperado: HttpStatusCode.NoContent);

		var limite = DateTime.UtcNow.AddSeconds(20);
		while (await OpenIdEndpointsTests.ActivoAsync(local, acceso) && DateTime.UtcNow < limite)
			await Task.Delay(200);
		Assert.Equal(Status.Revoked, (await SesionExternaAsync("saliente@proveedor.local")).Status);
		Assert.False(await OpenIdEndpointsTests.ActivoAsync(local, acceso));

		// A token whose signature segment is not valid.
		var falso = "eyJhbGciOiJSUzI1NiIsInR5cCI6IkpXVCJ9.eyJzdWIiOiJ4Iiwic2lkIjoieSJ9.firma";
		// A provider name that is not configured is rejected, and the configured name is also
		// rejected when the signature fails.
		Assert.Equal(HttpStatusCode.BadRequest, (await local.PostAsync("/oidc/logout/otro",
			new FormUrlEncodedContent(new Dictionary<string, string> { ["logout_token"] = falso }))).StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, (await local.PostAsync("/oidc/logout/dalrazo",
			new FormUrlEncodedContent(new Dictionary<string, string> { ["logout_token"] = falso }))).StatusCode);
	}
}
