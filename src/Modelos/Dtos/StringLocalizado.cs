/*
 * API form of LocalizedString: a culture paired with its text.
 */
namespace Dalrazo.OpenId.Modelos.Dtos;

public class StringLocalizado
{
    public required string Cultura { get; set; }

    public required string Valor { get; set; }
}
