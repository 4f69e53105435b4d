/*
 * Exercises the started example's event listeners and checks their effects in the database or on
 * the wire. AlcancesAsync polls the user-scope table until a given count appears or 20 seconds
 * pass, because the listeners finish after the creating call returns; other test classes reuse it.
 * The logout test runs an HttpListener as a back-channel receiver and closes a session through
 * /oidc/logout. It then decodes the payload of the posted logout_token with Base64Url and compares
 * its sid and sub with the stored session.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.OpenId.Ejemplo;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Servicios.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.OpenId.Tests;

/// <summary>
/// Los oyentes de eventos del ejemplo arrancado: alcances iniciales y back-channel logout saliente.
/// </summary>
public class EventosTests(EjemploFactory p_factory) : IClassFixture<EjemploFactory>
{
	private readonly EjemploFactory _factory = p_factory;

	/// <summary>
	/// Returns the scope ids it finds, sorted so that array equality ignores insertion order. On
	/// timeout it returns whatever it found, possibly fewer than p_esperados, and the caller's
	/// assertion shows the shortfall.
	/// </summary>
	internal static async Task<string[]> AlcancesAsync(EjemploFactory p_factory, string p_userId, int p_esperados)
	{
		await using var contexto = p_factory.Contexto();
		var limite = DateTime.UtcNow.AddSeconds(20);
		string[] alcances;
		// Projecting to ScopeId gives plain values rather than tracked entities, so each pass
		// reads what the database holds now.
		while ((alcances = await contexto.Set<UserScope<AppUser>>().Where(s => s.UserId == p_userId).Select(s => s.ScopeId).ToArrayAsync()).Length < p_esperados
			&& DateTime.UtcNow < limite)
			await Task.Delay(100);
		return alcances.Order().ToArray();
	}

	[Fact]
	public async Task LasAplicacionesNoAutonomasYLosUsuariosNuevosRecibenSusAlcances()
	{
		using var ambito = _factory.Services.CreateScope();
		var aplicaciones = ambito.ServiceProvider.GetRequiredService<IServicioApplications<AppUser>>();
		var aplicacion = await aplicaciones.CreateApplicationAsync(new Application<AppUser>
		{
			ClientId = "alcances", ApplicationType = ApplicationType.NonAutonomous, ClientType = ClientType.Public
		});
		// A non-autonomous application gets a backing user (UserId), and that user receives
		// exactly these two view scopes.
		Assert.Equal(["yo.identity.perfiles.view", "yo.identity.usuarios.view"], await AlcancesAsync(_factory, aplicacion.UserId!, 2));

		aplicacion.DisplayName = "Editada";
		await aplicaciones.UpdateApplicationAsync(aplicacion);
		// The half-second pause gives any listener triggered by the update time to run, so the
		// next check shows that an update adds no scopes beyond the two.
		await Task.Delay(500);
		Assert.Equal(["yo.identity.perfiles.view", "yo.identity.usuarios.view"], await AlcancesAsync(_factory, aplicacion.UserId!, 2));

		var usuario = await ambito.ServiceProvider.GetRequiredService<IServicioUsers<AppUser>>()
			.CreateUserAsync(new AppUser { UserName = "nuevo", Email = "nuevo@ejemplo.local" });
		// An ordinary user gets a different pair of scopes from an application's backing user.
		Assert.Equal(["yo.identity", "yo.oidc"], await AlcancesAsync(_factory, usuario.Id, 2));
	}

	[Fact]
	public async Task CerrarUnaSesionEnviaUnLogoutTokenConSuSidYSuSub()
	{
		// The receiver listens on a free loopback port; HttpListener prefixes must end in a slash.
		var url = $"http://127.0.0.1:{EjemploFactory.PuertoLibre()}/backchannel/";
		using var escucha = new HttpListener();
		escucha.Prefixes.Add(url);
		escucha.Start();
		var recibidos = new List<string>();
		// The receiver loop runs in the background and answers 200 to each request. It adds each
		// body under a lock because the test thread reads the same list.
		_ = Task.Run(async () =>
		{
			while (escucha.IsListening)
			{
				var contexto = await escucha.GetContextAsync();
				using var lector = new StreamReader(contexto.Request.InputStream);
				var cuerpo = await lector.ReadToEndAsync();
				lock (recibidos) recibidos.Add(cuerpo);
				contexto.Response.StatusCode = 200;
				contexto.Response.Close();
			}
		});
		using (var ambito = _factory.Services.CreateScope())
		{
			var aplicaciones = ambito.ServiceProvider.GetRequiredService<IServicioApplications<AppUser>>();
			// Se lista antes (por su Id) y no hay nadie escuchando en su URI: no impide el aviso a la siguiente.
			await aplicaciones.CreateApplicationAsync(new Application<AppUser>
			{
				Id = "00000000-inalcanzable", ClientId = "backchannel-inalcanzable", ApplicationType = ApplicationType.NonAutonomous,
				ClientType = ClientType.Public, BackchannelLogoutUris = [$"http://127.0.0.1:{EjemploFactory.PuertoLibre()}/backchannel/"]
			});
			await aplicaciones.CreateApplicationAsync(new Application<AppUser>
			{
				ClientId = "con-backchannel", ApplicationType = ApplicationType.NonAutonomous, ClientType = ClientType.Public,
				BackchannelLogoutUris = [url]
			});
		}
		var cliente = _factory.CreateClient();
		// The password grant opens a session tagged with this user agent, which the next query
		// uses to find that session.
		var bearer = (await OpenIdEndpointsTests.PasswordAsync(cliente, p_agente: "eventos/backchannel")).GetProperty("access_token").GetString()!;
		Session<AppUser> sesion;
		await using (var contexto = _factory.Contexto())
			sesion = await contexto.Set<Session<AppUser>>().SingleAsync(s => s.UserAgent == "eventos/backchannel");

		await OpenIdEndpointsTests.PostAsync(cliente, "/oidc/logout", new(), bearer, HttpStatusCode.NoContent);

		// Waits up to 20 seconds for the first notification to arrive.
		var limite = DateTime.UtcNow.AddSeconds(20);
		while (recibidos.Count == 0 && DateTime.UtcNow < limite) await Task.Delay(100);
		// The extra second lets a duplicate post arrive before Assert.Single requires exactly one.
		await Task.Delay(1000);
		var cuerpo = Assert.Single(recibidos);
		// The body is form-encoded as logout_token=<jwt>. After URL-decoding, the second
		// dot-separated segment is the JWT payload.
		var jwt = WebUtility.UrlDecode(cuerpo["logout_token=".Length..]).Split('.')[1];
		var carga = JsonDocument.Parse(Base64Url(jwt)).RootElement;
		Assert.Equal(sesion.Id, carga.GetProperty("sid").GetString());
		Assert.Equal(sesion.UserId, carga.GetProperty("sub").GetString());
	}

	/// <summary>
	/// Base64url uses '-' and '_' in place of '+' and '/' and drops padding. The expression adds (4
	/// - len % 4) % 4 '=' characters: for example, a 22-character segment gets 2 and a 24-character
	/// one gets 0.
	/// </summary>
	internal static string Base64Url(string p_texto)
	{
		var base64 = p_texto.Replace('-', '+').Replace('_', '/');
		return Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
	}
}
