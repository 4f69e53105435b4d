/*
 * Pairs a culture with the text shown for that culture.
 */
namespace Dalrazo.OpenId.Modelos.Dominio;

public class LocalizedString
{
    public required string Culture { get; set; }
    public required string Value { get; set; }
}
