// Sustituto de Dalrazo.Eventos (paquete del marco Dalrazo): publicación de eventos dentro del
// proceso a los oyentes suscritos a su tipo.
using System.Collections.Concurrent;

namespace Dalrazo.Eventos;

/// <summary>
/// Un evento tal como lo recibe un oyente.
/// </summary>
public class EventoRecibido<T>(T p_contenido)
{
	public T Contenido { get; } = p_contenido;
}

public interface IBrokerEventosInternos
{
	/// <summary>
	/// Entrega el evento a cada oyente suscrito a <typeparamref name="T"/>.
	/// </summary>
	Task PublishAsync<T>(T evento, CancellationToken cancellationToken = default);

	/// <summary>
	/// Suscribe un oyente a <typeparamref name="T"/>; al desechar el resultado se da de baja.
	/// </summary>
	IDisposable Suscribe<T>(Func<EventoRecibido<T>, ValueTask> p_oyente);
}

public class BrokerEventosInternos : IBrokerEventosInternos
{
	private readonly ConcurrentDictionary<Type, ImmutableOyentes> _oyentes = new();

	private sealed record ImmutableOyentes(IReadOnlyList<Delegate> Lista);

	public async Task PublishAsync<T>(T evento, CancellationToken cancellationToken = default)
	{
		if (!_oyentes.TryGetValue(typeof(T), out var oyentes)) return;
		var recibido = new EventoRecibido<T>(evento);
		foreach (Func<EventoRecibido<T>, ValueTask> oyente in oyentes.Lista)
		{
			await oyente(recibido);
		}
	}

	public IDisposable Suscribe<T>(Func<EventoRecibido<T>, ValueTask> p_oyente)
	{
		_oyentes.AddOrUpdate(typeof(T), _ => new([p_oyente]), (_, o) => new([.. o.Lista, p_oyente]));
		return new Baja(() => _oyentes.AddOrUpdate(typeof(T), _ => new([]),
			(_, o) => new(o.Lista.Where(d => !ReferenceEquals(d, p_oyente)).ToList())));
	}

	private sealed class Baja(Action p_accion) : IDisposable
	{
		public void Dispose() => p_accion();
	}
}
