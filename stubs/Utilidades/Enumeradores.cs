// Sustituto de Dalrazo.Utilidades.Enumeradores (paquete del marco Dalrazo): conversión entre
// enumeraciones y sus valores de texto, respetando [EnumMember(Value)].
using System.Reflection;
using System.Runtime.Serialization;

namespace Dalrazo.Utilidades;

public static class Enumeradores
{
	/// <summary>
	/// Valor de texto del miembro: el de [EnumMember(Value)] o, si no lo tiene, su nombre.
	/// </summary>
	public static string? ValorEnum<T>(this T p_valor) where T : struct, Enum
	{
		var nombre = Enum.GetName(p_valor);
		if (nombre == null) return null;
		return typeof(T).GetField(nombre)?.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? nombre;
	}

	/// <summary>
	/// Miembro cuyo valor de texto o nombre coincide con p_valor; lanza si no hay ninguno.
	/// </summary>
	public static T MapeaEnum<T>(this string p_valor) where T : struct, Enum
	{
		if (IntentaMapearEnum(p_valor, out T resultado)) return resultado;
		throw new ArgumentException($"'{p_valor}' no es un valor de {typeof(T).Name}.", nameof(p_valor));
	}

	/// <summary>
	/// Como <see cref="MapeaEnum{T}"/>, sin lanzar.
	/// </summary>
	public static bool IntentaMapearEnum<T>(this string? p_valor, out T p_resultado) where T : struct, Enum
	{
		foreach (var campo in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
		{
			var valor = campo.GetCustomAttribute<EnumMemberAttribute>()?.Value;
			if (string.Equals(valor, p_valor, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(campo.Name, p_valor, StringComparison.OrdinalIgnoreCase))
			{
				p_resultado = (T)campo.GetValue(null)!;
				return true;
			}
		}
		p_resultado = default;
		return false;
	}
}
