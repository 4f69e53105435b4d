// Sustituto de OpenIddict.Quartz (paquete que el registro no sirve): el trabajo que purga los
// tokens y autorizaciones caducados a través de los managers de OpenIddict, y sus opciones.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using Quartz;

namespace OpenIddict.Quartz;

public sealed class OpenIddictQuartzOptions
{
	/// <summary>
	/// Veces que Quartz reintenta de inmediato una ejecución fallida.
	/// </summary>
	public int MaximumRefireCount { get; set; }

	public TimeSpan MinimumAuthorizationLifespan { get; set; } = TimeSpan.FromDays(14);

	public TimeSpan MinimumTokenLifespan { get; set; } = TimeSpan.FromDays(14);
}

/// <summary>
/// Rechaza opciones que no pueden usarse.
/// </summary>
public sealed class OpenIddictQuartzConfiguration : IPostConfigureOptions<OpenIddictQuartzOptions>
{
	public void PostConfigure(string? name, OpenIddictQuartzOptions options)
	{
		if (options.MaximumRefireCount < 0)
			throw new InvalidOperationException("MaximumRefireCount no puede ser negativo.");
		if (options.MinimumAuthorizationLifespan < TimeSpan.Zero || options.MinimumTokenLifespan < TimeSpan.Zero)
			throw new InvalidOperationException("Los tiempos de vida mínimos no pueden ser negativos.");
	}
}

/// <summary>
/// Purga los tokens y las autorizaciones más antiguos que su tiempo de vida mínimo.
/// </summary>
[DisallowConcurrentExecution]
public sealed class OpenIddictQuartzJob(IOptionsMonitor<OpenIddictQuartzOptions> options, IServiceProvider provider) : IJob
{
	public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken = default)
	{
		var opciones = options.CurrentValue;
		using var scope = provider.CreateScope();
		try
		{
			await scope.ServiceProvider.GetRequiredService<IOpenIddictTokenManager>()
				.PruneAsync(DateTimeOffset.UtcNow - opciones.MinimumTokenLifespan, cancellationToken);
			await scope.ServiceProvider.GetRequiredService<IOpenIddictAuthorizationManager>()
				.PruneAsync(DateTimeOffset.UtcNow - opciones.MinimumAuthorizationLifespan, cancellationToken);
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			throw new JobExecutionException(e.Message, e) { RefireImmediately = context.RefireCount < opciones.MaximumRefireCount };
		}
	}
}
