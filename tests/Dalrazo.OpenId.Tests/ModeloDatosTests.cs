/*
 * Checks that the OpenId model builds the expected tables and foreign keys in the example's
 * PostgreSQL database, and that one row of each entity survives a save and reload through EF Core.
 * The first test reads primary-key and foreign-key constraints from information_schema and
 * compares them, sorted, with fixed lists. The second builds a whole object graph in memory and
 * saves it with one context. It then reads the graph back with a new context, so every asserted
 * value comes from the database and not from the change tracker.
 */
using System.Text.Json;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Ejemplo;
using Dalrazo.OpenId.Modelos.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace Dalrazo.OpenId.Tests;

/// <summary>
/// El modelo OpenId que UseOpenId añade al contexto del ejemplo, sobre PostgreSQL.
/// </summary>
public class ModeloDatosTests : IClassFixture<EjemploFactory>
{
	/// <summary>
	/// xUnit creates one factory for the class and hands it to every test in it.
	/// </summary>
	private readonly EjemploFactory _factory;

	public ModeloDatosTests(EjemploFactory p_factory)
	{
		_factory = p_factory;
		// The value is discarded; reading Server is done only to build and start the host before a
		// test opens contexts.
		_ = _factory.Server;
	}

	[Fact]
	public async Task CreaLasTablasConSusClavesYReferencias()
	{
		await using var contexto = _factory.Contexto();
		// SqlQueryRaw<string> maps a scalar result to a column named "Value", so the alias is
		// required. The join returns one row per referenced column, so a constraint spanning
		// several columns repeats its pair.
		var referencias = await contexto.Database.SqlQueryRaw<string>(
			"""
			SELECT tc.table_name || '->' || ccu.table_name AS "Value"
			FROM information_schema.table_constraints tc
			JOIN information_schema.constraint_column_usage ccu ON ccu.constraint_name = tc.constraint_name
			WHERE tc.constraint_type = 'FOREIGN KEY' AND tc.table_name LIKE 'OpenId%'
			""").ToListAsync();
		var claves = await contexto.Database.SqlQueryRaw<string>(
			"""
			SELECT table_name AS "Value" FROM information_schema.table_constraints
			WHERE constraint_type = 'PRIMARY KEY' AND table_name LIKE 'OpenId%'
			""").ToListAsync();

		// Sorting with the ordinal comparer makes the check independent of catalog row order. The
		// exact list also fails if an OpenId table gains or loses a primary key.
		Assert.Equal(new[] { "OpenIdApplications", "OpenIdAuthorizationScopes", "OpenIdAuthorizations", "OpenIdSessions", "OpenIdTokens" },
			claves.Order(StringComparer.Ordinal));
		// Distinct collapses the repeated pairs that multi-column constraints produce, leaving one
		// entry per table-to-table reference.
		Assert.Equal(new[]
		{
			"OpenIdApplications->AspNetUsers",
			"OpenIdAuthorizationScopes->OpenIdAuthorizations", "OpenIdAuthorizationScopes->Scopes",
			"OpenIdAuthorizations->AspNetUsers", "OpenIdAuthorizations->OpenIdApplications", "OpenIdAuthorizations->OpenIdSessions",
			"OpenIdSessions->AspNetUsers", "OpenIdSessions->OpenIdApplications",
			"OpenIdTokens->AspNetUsers", "OpenIdTokens->OpenIdApplications", "OpenIdTokens->OpenIdAuthorizations", "OpenIdTokens->OpenIdSessions"
		}, referencias.Distinct().Order(StringComparer.Ordinal));
	}

	[Fact]
	public async Task GuardaYLeeUnaFilaDeCadaEntidad()
	{
		// The user is never added directly; the application, session, authorization and token
		// reach it through their navigations, so AddRange tracks it too.
		var user = new AppUser { UserName = "ana" };
		var scope = new Scope<AppUser> { Id = "prueba.datos" };
		var application = new Application<AppUser>
		{
			ClientId = "cliente-datos",
			User = user,
			ApplicationType = ApplicationType.NonAutonomous,
			RedirectUris = ["http://127.0.0.1/callback"],
			Settings = new() { ["clave"] = "valor" },
			Properties = new() { ["extra"] = JsonSerializer.SerializeToElement(new { a = 1 }) },
			JsonWebKeySet = new JsonWebKeySet("""{"keys":[{"kty":"oct","kid":"k1","k":"AQAB"}]}""")
		};
		var session = new Session<AppUser>
		{
			User = user,
			Application = application,
			Status = Status.Valid,
			UserAgent = "xunit",
			CreationDate = DateTimeOffset.UtcNow,
			GeoLocation = new GeoLocation { IpAddress = "127.0.0.1", Country = "MX", City = "Guadalajara", Latitude = 20.67 }
		};
		var authorization = new Authorization<AppUser>
		{
			User = user, Application = application, Session = session, Type = AuthorizationType.Permanent,
			Properties = new() { ["p"] = JsonSerializer.SerializeToElement("v") }
		};
		// The join row is filled from authorization.Id and scope.Id before anything is saved, so
		// it depends on both ids holding values from the moment the objects are created.
		authorization.Scopes = [new AuthorizationScope<AppUser> { AuthorizationId = authorization.Id, ScopeId = scope.Id }];
		var token = new Token<AppUser>
		{
			Application = application, Authorization = authorization, Session = session, User = user,
			Type = TokenType.RefreshToken, ReferenceId = "ref-1", Payload = "carga",
			Properties = new() { ["t"] = JsonSerializer.SerializeToElement(3) }
		};
		// The scope is added separately because the join row names it only by ScopeId. Nothing in
		// the graph navigates to it, so without this call the Scopes foreign key would have no row
		// to point at.
		await using (var contexto = _factory.Contexto())
		{
			contexto.Add(scope);
			contexto.AddRange(application, session, authorization, token);
			await contexto.SaveChangesAsync();
		}

		// A second context has nothing tracked, so the Include chain must load every related row
		// from the database.
		await using (var contexto = _factory.Contexto())
		{
			var leido = await contexto.Set<Token<AppUser>>()
				.Include(t => t.Application).Include(t => t.Session).Include(t => t.User)
				.Include(t => t.Authorization).ThenInclude(a => a!.Scopes)
				.SingleAsync(t => t.Id == token.Id);
			Assert.Equal(TokenType.RefreshToken, leido.Type);
			// Properties dictionaries come back as JsonElement, so values are read with GetInt32
			// or GetString rather than cast.
			Assert.Equal(3, leido.Properties!["t"].GetInt32());
			Assert.Equal("ana", leido.User!.UserName);
			Assert.Equal(["http://127.0.0.1/callback"], leido.Application!.RedirectUris);
			Assert.Equal("valor", leido.Application.Settings!["clave"]);
			Assert.Equal(1, leido.Application.Properties!["extra"].GetProperty("a").GetInt32());
			// The key set is stored serialized; reading the single key's kid proves it was parsed
			// back into a JsonWebKeySet.
			Assert.Equal("k1", leido.Application.JsonWebKeySet!.Keys.Single().Kid);
			Assert.Equal(ApplicationType.NonAutonomous, leido.Application.ApplicationType);
			Assert.Equal("Guadalajara", leido.Session!.GeoLocation.City);
			// The latitude is compared exactly, so the double must come back without any rounding.
			Assert.Equal(20.67, leido.Session.GeoLocation.Latitude);
			Assert.Equal("xunit", leido.Session.UserAgent);
			Assert.Equal("v", leido.Authorization!.Properties!["p"].GetString());
			Assert.Equal(AuthorizationType.Permanent, leido.Authorization.Type);
			Assert.Equal(scope.Id, leido.Authorization.Scopes.Single().ScopeId);
		}
	}
}
