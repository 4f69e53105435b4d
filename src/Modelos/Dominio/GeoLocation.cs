/*
 * Holds optional IP address, location and internet provider details, stored inside each session
 * row as a complex property.
 */
namespace Dalrazo.OpenId.Modelos.Dominio;

public class GeoLocation
{
    public string? IpAddress { get; set; }
    public string? Country { get; set; }
    public string? Region { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string? Isp { get; set; }
}
