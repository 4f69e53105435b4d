/*
 * Looks up where an IP address is by calling a JSON HTTP endpoint and turning the reply into a
 * GeoLocation. The constructor sets the base address once, from configuration or a built-in
 * default. GetGeoLocationAsync builds the request path, deserializes the reply into the private
 * ApiResponse shape and copies selected fields across. A blank address, or a failure while
 * fetching or parsing, gives an empty GeoLocation instead of an exception.
 */
using Dalrazo.OpenId.Modelos.Dominio;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrazo.OpenId.Servicios
{
    /// <summary>
    /// Servicio para obtener la ubicación geográfica a partir de una dirección IP usando la API freeipapi.com.
    /// </summary>
    public class FreeIpApiGeoLocationService : IGeoLocationService
    {
        /// <summary>
        /// Dirección base de la API; la configuración OpenId:GeoLocalizacion:Url la cambia.
        /// </summary>
        private readonly string _urlBase;

        public FreeIpApiGeoLocationService(Microsoft.Extensions.Configuration.IConfiguration configuracion)
        {
            _urlBase = configuracion["OpenId:GeoLocalizacion:Url"] ?? "https://free.freeipapi.com";
        }

        public async ValueTask<GeoLocation> GetGeoLocationAsync(
            string ipAddress,
            CancellationToken cancellationToken = default
        )
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                return new GeoLocation();

            using var httpClient = new HttpClient();
            var url = $"{_urlBase.TrimEnd('/')}/api/json/{ipAddress}";

            try
            {
                var response = await httpClient.GetStringAsync(url);
                // Case-insensitive matching lets camel-case JSON keys such as "countryName" bind
                // to these PascalCase properties.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                };

                // A literal JSON null deserializes to null, so an empty ApiResponse is used
                // instead and every mapped field comes out null.
                var apiData =
                    JsonSerializer.Deserialize<ApiResponse>(response, options) ?? new ApiResponse();

                return new GeoLocation()
                {
                    IpAddress = ipAddress,
                    Country = apiData.CountryName,
                    Region = apiData.RegionName,
                    City = apiData.CityName,
                    ZipCode = apiData.ZipCode,
                    Latitude = apiData.Latitude,
                    Longitude = apiData.Longitude,
                    Isp = apiData.AsnOrganization,
                };
            }
            catch (Exception)
            {
                return new GeoLocation();
            }
        }

        /// <summary>
        /// Every property is nullable, so keys missing from the reply stay null rather than failing
        /// deserialization.
        /// </summary>
        private class ApiResponse
        {
            public string? CountryName { get; set; }
            public string? CountryCode { get; set; }
            public string? Capital { get; set; }
            public string? RegionName { get; set; }
            public string? CityName { get; set; }
            public string? ZipCode { get; set; }
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
            public string? Asn { get; set; }
            public string? AsnOrganization { get; set; }
        }
    }
}
