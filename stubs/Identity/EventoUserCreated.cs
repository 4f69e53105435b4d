// Sustituto de Dalrazo.Identity.Eventos (paquete del marco Dalrazo).
using Dalrazo.Eventos;

namespace Dalrazo.Identity.Eventos;

/// <summary>
/// Se publica al crear un usuario.
/// </summary>
public class EventoUserCreated : EventoBase
{
	public required string Id { get; set; }
}
