/*
 * Tests the application, session, token and authorization managers and the purge job that the
 * example registers, all against its database. Each test starts with PreparaAplicacionAsync, which
 * creates an owner user, an end user and a confidential application in a new DI scope. Sessions
 * are then created through CreaSesionAsync, and tokens and authorizations through the managers of
 * that same scope. Results are read through a different scope or a new context, so they come from
 * the database and not from entities already loaded by the scope that wrote them. Each test uses
 * its own client id, and the user names derive from it, so Identity's duplicate user name check
 * never fails between tests that share the factory.
 */
using Dalrazo.OpenId.Ejemplo;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.OpenIddict.Quartz;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using Quartz;

namespace Dalrazo.OpenId.Tests;

/// <summary>
/// Los managers, caches y stores que AddOpenIdCore registra, sobre el AppDbContext del ejemplo.
/// </summary>
public class NucleoOpenIddictTests : IClassFixture<EjemploFactory>
{
	private readonly EjemploFactory _factory;

	public NucleoOpenIddictTests(EjemploFactory p_factory)
	{
		_factory = p_factory;
		_ = _factory.Server;
	}

	/// <summary>
	/// Returns the scope's provider so that callers resolve managers from the scope that created
	/// the data. The application belongs to the first user and the session subject is the second.
	/// The client secret is "secreto-" followed by the client id, which the secret test relies on.
	/// </summary>
	private async Task<(IServiceProvider Servicios, string ApplicationId, string UserId)> PreparaAplicacionAsync(string p_clientId)
	{
		var servicios = _factory.Services.CreateScope().ServiceProvider;
		var usuarios = servicios.GetRequiredService<UserManager<AppUser>>();
		var usuarioApp = new AppUser { UserName = "app-" + p_clientId };
		var usuario = new AppUser { UserName = "usuario-" + p_clientId };
		Assert.True((await usuarios.CreateAsync(usuarioApp)).Succeeded);
		Assert.True((await usuarios.CreateAsync(usuario)).Succeeded);
		var aplicaciones = servicios.GetRequiredService<IOpenIddictApplicationManager>();
		var aplicacion = new Application<AppUser>
		{
			ClientId = p_clientId,
			ClientType = ClientType.Confidential,
			ApplicationType = ApplicationType.NonAutonomous,
			UserId = usuarioApp.Id
		};
		// The manager receives the plain secret separately from the entity, and OpenIddict's
		// application manager stores a hash of it rather than the text.
		await aplicaciones.CreateAsync(aplicacion, "secreto-" + p_clientId);
		return (servicios, (await aplicaciones.GetIdAsync(aplicacion))!, usuario.Id);
	}

	/// <summary>
	/// The session expires one hour after p_creacion and LastActivity equals p_creacion. A creation
	/// time 30 days in the past therefore gives a session that expired long ago, which is what the
	/// purge test relies on.
	/// </summary>
	private static Task<object> CreaSesionAsync(IServiceProvider p_servicios, string p_applicationId, string p_userId, DateTimeOffset p_creacion)
	{
		return p_servicios.GetRequiredService<IOpenIdSessionManager>().CreateAsync(new OpenIdSessionDescriptor
		{
			ApplicationId = p_applicationId,
			Subject = p_userId,
			Status = OpenIddictConstants.Statuses.Valid,
			CreationDate = p_creacion,
			ExpirationDate = p_creacion.AddHours(1),
			LastActivity = p_creacion,
			UserAgent = "xunit/1.0",
			GeoLocation = new GeoLocation { IpAddress = "127.0.0.1", Country = "México", City = "Guadalajara" }
		}).AsTask();
	}

	[Fact]
	public async Task LaAplicacionSeEncuentraPorClientIdYValidaSoloSuSecreto()
	{
		var (servicios, applicationId, _) = await PreparaAplicacionAsync("cliente-secreto");
		var aplicaciones = servicios.GetRequiredService<IOpenIddictApplicationManager>();

		var encontrada = await aplicaciones.FindByClientIdAsync("cliente-secreto");

		Assert.NotNull(encontrada);
		Assert.Equal(applicationId, await aplicaciones.GetIdAsync(encontrada!));
		Assert.True(await aplicaciones.ValidateClientSecretAsync(encontrada!, "secreto-cliente-secreto"));
		Assert.False(await aplicaciones.ValidateClientSecretAsync(encontrada!, "otro"));
	}

	[Fact]
	public async Task LaSesionGuardaGeolocalizacionAgenteYActividad_YSusTokensYAutorizacionesSeEncuentranPorSesion()
	{
		var (servicios, applicationId, userId) = await PreparaAplicacionAsync("cliente-sesion");
		// A fixed instant lets the last activity be compared with exact equality after the round
		// trip.
		var actividad = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
		var sesion = await CreaSesionAsync(servicios, applicationId, userId, actividad);
		var sesiones = servicios.GetRequiredService<IOpenIdSessionManager>();
		var sessionId = (await sesiones.GetIdAsync(sesion))!;

		// The authorization and the token both carry sessionId, so both should be found later when
		// searching by that session.
		var autorizacion = await servicios.GetRequiredService<IOpenIddictAuthorizationManager>().CreateAsync(new OpenIdAuthorizationDescriptor
		{
			ApplicationId = applicationId, Subject = userId, SessionId = sessionId,
			Status = OpenIddictConstants.Statuses.Valid, Type = OpenIddictConstants.AuthorizationTypes.Permanent,
			CreationDate = DateTimeOffset.UtcNow
		});
		await servicios.GetRequiredService<IOpenIddictTokenManager>().CreateAsync(new OpenIdTokenDescriptor
		{
			ApplicationId = applicationId, Subject = userId, SessionId = sessionId,
			AuthorizationId = await servicios.GetRequiredService<IOpenIddictAuthorizationManager>().GetIdAsync(autorizacion),
			Status = OpenIddictConstants.Statuses.Valid, Type = OpenIddictConstants.TokenTypeIdentifiers.RefreshToken,
			CreationDate = DateTimeOffset.UtcNow, ExpirationDate = DateTimeOffset.UtcNow.AddHours(1)
		});

		// The new scope has not loaded any of these rows, so the session and its lookups must come
		// from the database.
		var otroAmbito = _factory.Services.CreateScope().ServiceProvider;
		var leida = await otroAmbito.GetRequiredService<IOpenIdSessionManager>().FindByIdAsync(sessionId);
		Assert.NotNull(leida);
		var manager = otroAmbito.GetRequiredService<IOpenIdSessionManager>();
		Assert.Equal("Guadalajara", (await manager.GetGeoLocationAsync(leida!)).City);
		Assert.Equal("xunit/1.0", await manager.GetUserAgentAsync(leida!));
		Assert.Equal(actividad, await manager.GetLastActivityAsync(leida!));
		// FindBySessionIdAsync belongs to the project's own managers and returns an async
		// sequence; Single proves that only the one token created above is linked to the session.
		Assert.Single(await otroAmbito.GetRequiredService<IOpenIdTokenManager>().FindBySessionIdAsync(sessionId).ToListAsync());
		Assert.Single(await otroAmbito.GetRequiredService<IOpenIdAuthorizationManager>().FindBySessionIdAsync(sessionId).ToListAsync());
	}

	[Fact]
	public async Task ElTrabajoDePurgaBorraLoCaducadoYConservaLoVigente()
	{
		var (servicios, applicationId, userId) = await PreparaAplicacionAsync("cliente-purga");
		// Thirty days back; a token created then expired one hour later, so it is far past its
		// expiry.
		var antigua = DateTimeOffset.UtcNow.AddDays(-30);
		var sesionVieja = await CreaSesionAsync(servicios, applicationId, userId, antigua);
		var sesionActual = await CreaSesionAsync(servicios, applicationId, userId, DateTimeOffset.UtcNow);
		var sesiones = servicios.GetRequiredService<IOpenIdSessionManager>();
		var tokens = servicios.GetRequiredService<IOpenIddictTokenManager>();
		async Task<string> CreaTokenAsync(object p_sesion, DateTimeOffset p_creacion) => (await tokens.GetIdAsync(await tokens.CreateAsync(new OpenIdTokenDescriptor
		{
			ApplicationId = applicationId, Subject = userId, SessionId = await sesiones.GetIdAsync(p_sesion),
			Status = OpenIddictConstants.Statuses.Valid, Type = OpenIddictConstants.TokenTypeIdentifiers.AccessToken,
			CreationDate = p_creacion, ExpirationDate = p_creacion.AddHours(1)
		})))!;
		// The old token is attached to the current session on purpose. The session is kept, so the
		// token can only disappear through its own expiry and not through removal of its session.
		var tokenViejo = await CreaTokenAsync(sesionActual, antigua);
		var tokenActual = await CreaTokenAsync(sesionActual, DateTimeOffset.UtcNow);
		var autorizaciones = servicios.GetRequiredService<IOpenIddictAuthorizationManager>();
		// Both authorizations are ad hoc, belong to the live session and have no tokens, so only
		// their creation date separates them.
		async Task<string> CreaAutorizacionAsync(DateTimeOffset p_creacion) => (await autorizaciones.GetIdAsync(await autorizaciones.CreateAsync(new OpenIdAuthorizationDescriptor
		{
			ApplicationId = applicationId, Subject = userId, SessionId = await sesiones.GetIdAsync(sesionActual),
			Status = OpenIddictConstants.Statuses.Valid, Type = OpenIddictConstants.AuthorizationTypes.AdHoc, CreationDate = p_creacion
		})))!;
		var autorizacionVieja = await CreaAutorizacionAsync(antigua);
		var autorizacionActual = await CreaAutorizacionAsync(DateTimeOffset.UtcNow);

		// Triggering the job runs it at once rather than on its schedule. It runs on a scheduler
		// thread, so the test has to poll for the result.
		var planificador = await _factory.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
		await planificador.Start();
		await planificador.TriggerJob(OpenIdQuartzJob.Identity);

		await using var contexto = _factory.Contexto();
		// A single 30-second deadline covers both loops, so the total wait cannot exceed it.
		var limite = DateTime.UtcNow.AddSeconds(30);
		// Polls every 200 ms until the old token is gone or the deadline passes.
		while (await contexto.Set<Token<AppUser>>().AnyAsync(t => t.Id == tokenViejo) && DateTime.UtcNow < limite)
		{
			await Task.Delay(200);
		}
		// CreaSesionAsync returns object, so the session is cast to its entity type to read Id. EF
		// uses that value as a constant in the query.
		while ((await contexto.Set<Session<AppUser>>().AnyAsync(s => s.Id == ((Session<AppUser>)sesionVieja).Id)
			|| await contexto.Set<Authorization<AppUser>>().AnyAsync(a => a.Id == autorizacionVieja)) && DateTime.UtcNow < limite)
		{
			await Task.Delay(200);
		}
		// The checks are repeated after the loops, so a timeout surfaces as a failed assertion.
		// Each recent row must also still exist.
		Assert.False(await contexto.Set<Token<AppUser>>().AnyAsync(t => t.Id == tokenViejo));
		Assert.True(await contexto.Set<Token<AppUser>>().AnyAsync(t => t.Id == tokenActual));
		Assert.False(await contexto.Set<Session<AppUser>>().AnyAsync(s => s.Id == ((Session<AppUser>)sesionVieja).Id));
		Assert.True(await contexto.Set<Session<AppUser>>().AnyAsync(s => s.Id == ((Session<AppUser>)sesionActual).Id));
		Assert.False(await contexto.Set<Authorization<AppUser>>().AnyAsync(a => a.Id == autorizacionVieja));
		Assert.True(await contexto.Set<Authorization<AppUser>>().AnyAsync(a => a.Id == autorizacionActual));
	}

	[Fact]
	public async Task UnTokenSoloSeCanjeaUnaVez_AunqueDosAmbitosLoTenganCargado()
	{
		var (servicios, applicationId, userId) = await PreparaAplicacionAsync("cliente-canje");
		var sesion = await CreaSesionAsync(servicios, applicationId, userId, DateTimeOffset.UtcNow);
		var tokens = servicios.GetRequiredService<IOpenIddictTokenManager>();
		// An authorization code that expires five minutes after creation, so it is still valid
		// when redeemed.
		var id = (await tokens.GetIdAsync(await tokens.CreateAsync(new OpenIdTokenDescriptor
		{
			ApplicationId = applicationId, Subject = userId, SessionId = await servicios.GetRequiredService<IOpenIdSessionManager>().GetIdAsync(sesion),
			Status = OpenIddictConstants.Statuses.Valid, Type = OpenIddictConstants.TokenTypeIdentifiers.Private.AuthorizationCode,
			CreationDate = DateTimeOffset.UtcNow, ExpirationDate = DateTimeOffset.UtcNow.AddMinutes(5)
		})))!;
		// Each scope loads its own instance of the same token row, as two concurrent requests
		// would.
		var primero = _factory.Services.CreateScope().ServiceProvider.GetRequiredService<IOpenIddictTokenManager>();
		var segundo = _factory.Services.CreateScope().ServiceProvider.GetRequiredService<IOpenIddictTokenManager>();
		var tokenPrimero = (await primero.FindByIdAsync(id))!;
		var tokenSegundo = (await segundo.FindByIdAsync(id))!;

		// The first redemption must succeed. The second works from a copy loaded before the first
		// redemption and must fail rather than redeem the token again.
		Assert.True(await primero.TryRedeemAsync(tokenPrimero));
		Assert.False(await segundo.TryRedeemAsync(tokenSegundo));
	}
}
