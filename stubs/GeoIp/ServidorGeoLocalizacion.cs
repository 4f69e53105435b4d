// Sustituto del servicio externo de geolocalización por IP (una API HTTP de terceros que no se
// alcanza desde aquí): responde GET /api/json/{ip} con el rango de direcciones de rangos.csv que
// contiene la IP, en la forma JSON que lee FreeIpApiGeoLocationService; 404 si ninguno la contiene.
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Dalrazo.Stubs.GeoIp;

public class ServidorGeoLocalizacion(IConfiguration p_configuracion) : IHostedService
{
	private WebApplication? _app;

	private sealed record Rango(uint Desde, uint Hasta, string[] Campos);

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		var url = p_configuracion["GeoIp:Url"];
		if (string.IsNullOrEmpty(url)) return;

		var rangos = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "GeoIp", "rangos.csv"))
			.Where(l => !l.StartsWith('#') && l.Length > 0)
			.Select(l => l.Split(','))
			.Select(c => new Rango(Numero(IPAddress.Parse(c[0])), Numero(IPAddress.Parse(c[1])), c))
			.ToList();

		var builder = WebApplication.CreateSlimBuilder();
		builder.WebHost.UseUrls(url);
		_app = builder.Build();
		_app.MapGet("/api/json/{ip}", (string ip) =>
		{
			if (!IPAddress.TryParse(ip, out var direccion) || direccion.AddressFamily != AddressFamily.InterNetwork)
				return Results.NotFound();
			var numero = Numero(direccion);
			var rango = rangos.FirstOrDefault(r => r.Desde <= numero && numero <= r.Hasta);
			if (rango == null) return Results.NotFound();
			var c = rango.Campos;
			return Results.Json(new
			{
				ipAddress = ip,
				countryName = c[2],
				countryCode = c[3],
				regionName = c[4],
				cityName = c[5],
				zipCode = c[6],
				latitude = double.Parse(c[7], System.Globalization.CultureInfo.InvariantCulture),
				longitude = double.Parse(c[8], System.Globalization.CultureInfo.InvariantCulture),
				asnOrganization = c[9]
			});
		});
		await _app.StartAsync(cancellationToken);
	}

	public async Task StopAsync(CancellationToken cancellationToken)
	{
		if (_app != null) await _app.StopAsync(cancellationToken);
	}

	private static uint Numero(IPAddress p_direccion)
	{
		var b = p_direccion.GetAddressBytes();
		return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
	}
}
