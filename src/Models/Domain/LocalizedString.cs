/*
 * Pairs a culture name with the text localized for it.
 */
namespace Dalrazo.OpenId.Models.Domain;
public class LocalizedString
{
    public required string Culture { get; set; }

    public required string Value { get; set; }
   
}
