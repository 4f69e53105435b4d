// Sustituto de Dalrazo.EF.Extensiones (paquete del marco Dalrazo): tipos de columna por motor.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd.OpcionesContextoBd;

namespace Dalrazo.EF.Extensiones;

public static class ExtensionesPropertyBuilder
{
	/// <summary>
	/// Columna de texto sin límite de longitud (PostgreSQL: text).
	/// </summary>
	public static PropertyBuilder<T> IsUnlimitedString<T>(this PropertyBuilder<T> p_propiedad, TipoBd p_tipoBd)
	{
		return p_propiedad.HasColumnType("text");
	}

	/// <summary>
	/// Fecha con desplazamiento (PostgreSQL: timestamp with time zone, que solo admite UTC).
	/// </summary>
	public static PropertyBuilder<DateTimeOffset?> IsDateTimeOffset(this PropertyBuilder<DateTimeOffset?> p_propiedad, TipoBd p_tipoBd)
	{
		return p_propiedad.HasColumnType("timestamp with time zone")
			.HasConversion(v => v.HasValue ? v.Value.ToUniversalTime() : v, v => v);
	}
}
