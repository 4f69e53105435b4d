using Dalrazo.OpenId.Ejemplo;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Dalrazo.OpenId.Tests;

/// <summary>
/// Arranca el Program del ejemplo sobre una base de datos PostgreSQL propia de cada fixture, que
/// se borra al terminar.
/// </summary>
public class EjemploFactory : WebApplicationFactory<Program>
{
	public string CadenaConexion { get; } = new NpgsqlConnectionStringBuilder(
		"Host=127.0.0.1;Port=5432;Username=dalrazo;Password=dalrazo")
	{
		Database = "pruebas_" + Guid.NewGuid().ToString("N")[..12]
	}.ConnectionString;

	protected override void ConfigureWebHost(IWebHostBuilder p_builder)
	{
		p_builder.UseSetting("ConnectionStrings:OpenId", CadenaConexion);
	}

	/// <summary>
	/// Un contexto nuevo del ejemplo, en su propio ámbito.
	/// </summary>
	public AppDbContext Contexto()
	{
		return Services.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>();
	}

	public override async ValueTask DisposeAsync()
	{
		await Contexto().Database.EnsureDeletedAsync();
		await base.DisposeAsync();
	}
}
