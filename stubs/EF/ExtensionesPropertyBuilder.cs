// Sustituto de Dalrazo.EF.Extensiones (paquete del marco Dalrazo): tipos de columna por motor.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd.OpcionesContextoBd;

namespace Dalrazo.EF.Extensiones;

public static class ExtensionesPropertyBuilder
{
	/// <summary>
	/// Columna de texto sin límite de longitud en el motor dado.
	/// </summary>
	public static PropertyBuilder<T> IsUnlimitedString<T>(this PropertyBuilder<T> p_propiedad, TipoBd p_tipoBd)
	{
		return p_propiedad.HasColumnType(p_tipoBd switch
		{
			TipoBd.SqlServer => "nvarchar(max)",
			TipoBd.MySql => "longtext",
			_ => "text"
		});
	}

	/// <summary>
	/// Fecha con desplazamiento: nativa donde el motor la tiene; en MySQL se guarda en UTC.
	/// </summary>
	public static PropertyBuilder<DateTimeOffset?> IsDateTimeOffset(this PropertyBuilder<DateTimeOffset?> p_propiedad, TipoBd p_tipoBd)
	{
		return p_tipoBd switch
		{
			TipoBd.SqlServer => p_propiedad.HasColumnType("datetimeoffset"),
			TipoBd.PostgreSql => p_propiedad.HasColumnType("timestamp with time zone")
				.HasConversion(v => v.HasValue ? v.Value.ToUniversalTime() : v, v => v),
			_ => p_propiedad.HasConversion(
				v => v.HasValue ? v.Value.UtcDateTime : (DateTime?)null,
				v => v.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(v.Value, DateTimeKind.Utc)) : null)
		};
	}
}
