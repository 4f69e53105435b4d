// Sustituto de Dalrazo.Eventos.EventoBase (paquete del marco Dalrazo).
namespace Dalrazo.Eventos;

/// <summary>
/// Base de los eventos internos que se publican en el broker de eventos.
/// </summary>
public abstract class EventoBase
{
}
