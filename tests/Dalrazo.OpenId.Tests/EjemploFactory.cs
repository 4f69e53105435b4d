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

	/// <summary>
	/// El sustituto de geolocalización de esta fixture, en un puerto libre de loopback.
	/// </summary>
	public string UrlGeoIp { get; } = $"http://127.0.0.1:{PuertoLibre()}";

	/// <summary>
	/// Ajustes de configuración propios de la instancia.
	/// </summary>
	public Dictionary<string, string> Ajustes { get; } = [];

	protected override void ConfigureWebHost(IWebHostBuilder p_builder)
	{
		foreach (var (clave, valor) in Ajustes) p_builder.UseSetting(clave, valor);
		p_builder.UseSetting("ConnectionStrings:OpenId", CadenaConexion);
		p_builder.UseSetting("GeoIp:Url", UrlGeoIp);
		p_builder.UseSetting("OpenId:GeoLocalizacion:Url", UrlGeoIp);
	}

	internal static int PuertoLibre()
	{
		var escucha = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		escucha.Start();
		var puerto = ((System.Net.IPEndPoint)escucha.LocalEndpoint).Port;
		escucha.Stop();
		return puerto;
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
