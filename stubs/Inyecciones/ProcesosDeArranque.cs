// Sustituto de Dalrazo.Inyecciones (paquete del marco Dalrazo): los procesos que se ejecutan al
// arrancar, en orden.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalrazo.Inyecciones.Servicios;

/// <summary>
/// Proceso que se ejecuta una vez al arrancar; los de Orden menor van primero.
/// </summary>
public interface IProcesoDeArranqueEncolado
{
	int Orden { get; }

	Task ExecuteAsync(CancellationToken stoppingToken);
}

/// <summary>
/// Ejecuta cada <see cref="IProcesoDeArranqueEncolado"/> registrado, por Orden ascendente, en un
/// ámbito propio, cuando ya arrancaron los demás servicios alojados (los oyentes de eventos) y antes
/// de que el anfitrión termine de arrancar.
/// </summary>
public class EjecutorProcesosDeArranque(IServiceProvider p_servicios) : IHostedLifecycleService
{
	public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	public async Task StartedAsync(CancellationToken cancellationToken)
	{
		using var ambito = p_servicios.CreateScope();
		foreach (var proceso in ambito.ServiceProvider.GetServices<IProcesoDeArranqueEncolado>().OrderBy(p => p.Orden))
		{
			await proceso.ExecuteAsync(cancellationToken);
		}
	}

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
