/*
 * Resolves an IP address string to a GeoLocation, which may be null.
 */
namespace Dalrazo.OpenId.Servicios;

using Dalrazo.OpenId.Modelos.Dominio;

public interface IGeoLocationService
{
    ValueTask<GeoLocation?> GetGeoLocationAsync(string ipAddress, CancellationToken cancellationToken = default);
}
