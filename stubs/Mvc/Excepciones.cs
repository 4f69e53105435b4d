// Sustituto de Dalrazo.Mvc.Excepciones (paquete del marco Dalrazo): las excepciones por capa con
// que servicios y casos de uso envuelven los fallos.
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalrazo.Mvc.Excepciones
{
	/// <summary>
	/// Fallo del modelo recibido: no válido, no existe o ya existe.
	/// </summary>
	public abstract class ExcepcionDeModelo(string p_mensaje, Exception? p_interna = null) : Exception(p_mensaje, p_interna);

	public class ExcepcionDeValidacion(Exception p_interna) : Exception(p_interna.Message, p_interna);

	public class ExcepcionDeServicio(Exception p_interna) : Exception(p_interna.Message, p_interna);

	public class ExcepcionDeDependencia(Exception p_interna) : Exception(p_interna.Message, p_interna);

	/// <summary>
	/// El usuario no puede hacer la operación.
	/// </summary>
	public class ExcepcionDeAutorizacion(string p_mensaje) : Exception(p_mensaje);
}

namespace Dalrazo.Mvc.Excepciones.Modelos
{
	public class ExcepcionModeloNoValido(ModelStateDictionary p_errores, Exception? p_interna = null)
		: ExcepcionDeModelo("El modelo no es válido.", p_interna)
	{
		public ModelStateDictionary Errores { get; } = p_errores;
	}

	public class ExcepcionModeloNoExiste : ExcepcionDeModelo
	{
		public ExcepcionModeloNoExiste() : base("El modelo no existe.")
		{
		}

		public ExcepcionModeloNoExiste(Exception p_interna) : base("El modelo no existe.", p_interna)
		{
		}
	}

	public class ExcepcionModeloYaExiste(Exception p_interna) : ExcepcionDeModelo("El modelo ya existe.", p_interna);
}
