// Sustituto de Dalrazo.Eventos.Servicios.EventListeners.Internos (paquete del marco Dalrazo): el
// servicio alojado del que derivan los oyentes de eventos internos.
using System.Threading.Channels;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalrazo.Eventos.Servicios.EventListeners.Internos;

/// <summary>
/// Recibe cada <typeparamref name="T"/> publicado en el broker y lo procesa, de uno en uno y en
/// un ámbito de servicios nuevo, con <see cref="ExecuteAsync"/>; registra y sobrevive a sus fallos.
/// </summary>
public abstract class BaseEventListener<T> : BackgroundService, ILoggable where T : EventoBase
{
	private readonly IBrokerEventosInternos _brokerEventos;
	private readonly IServiceProvider _servicios;
	private readonly Channel<EventoRecibido<T>> _pendientes = Channel.CreateUnbounded<EventoRecibido<T>>();
	private IDisposable? _suscripcion;

	protected BaseEventListener(IBrokerEventosInternos brokerEventos, IServiceProvider servicios, IServicioLogs logs)
	{
		_brokerEventos = brokerEventos;
		_servicios = servicios;
		Logs = logs;
	}

	public IServicioLogs Logs { get; }

	protected abstract Task ExecuteAsync(EventoRecibido<T> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken);

	public override Task StartAsync(CancellationToken cancellationToken)
	{
		_suscripcion = _brokerEventos.Suscribe<T>(e => _pendientes.Writer.WriteAsync(e));
		return base.StartAsync(cancellationToken);
	}

	public override Task StopAsync(CancellationToken cancellationToken)
	{
		_suscripcion?.Dispose();
		return base.StopAsync(cancellationToken);
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		await foreach (var evento in _pendientes.Reader.ReadAllAsync(stoppingToken))
		{
			try
			{
				using var ambito = _servicios.CreateScope();
				await ExecuteAsync(evento, ambito.ServiceProvider, stoppingToken);
			}
			catch (Exception e) when (e is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
			{
				Logs.Registra(LogLevel.Error, GetType().FullName!, e.Message, e);
			}
		}
	}
}
