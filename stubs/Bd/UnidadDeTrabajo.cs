// Sustituto de Dalrazo.Bd.Servicios (paquete del marco Dalrazo): la unidad de trabajo sobre EF Core.
using Microsoft.EntityFrameworkCore;

namespace Dalrazo.Bd.Servicios;

/// <summary>
/// Ejecuta un grupo de escrituras como una sola transacción.
/// </summary>
public interface IUnidadDeTrabajo
{
	Task EjecutaAsync(Func<Task> p_accion, CancellationToken p_cancellationToken = default);

	Task<T> EjecutaAsync<T>(Func<Task<T>> p_accion, CancellationToken p_cancellationToken = default);
}

/// <summary>
/// Unidad de trabajo sobre la transacción de <typeparamref name="TContext"/>; si ya hay una en curso,
/// la acción se une a ella y quien la abrió la confirma.
/// </summary>
public class UnidadDeTrabajoEF<TContext>(TContext p_contexto) : IUnidadDeTrabajo where TContext : DbContext
{
	public async Task EjecutaAsync(Func<Task> p_accion, CancellationToken p_cancellationToken = default)
	{
		await EjecutaAsync(async () =>
		{
			await p_accion();
			return true;
		}, p_cancellationToken);
	}

	public async Task<T> EjecutaAsync<T>(Func<Task<T>> p_accion, CancellationToken p_cancellationToken = default)
	{
		if (p_contexto.Database.CurrentTransaction != null)
		{
			return await p_accion();
		}

		await using var transaccion = await p_contexto.Database.BeginTransactionAsync(p_cancellationToken);
		try
		{
			var resultado = await p_accion();
			await transaccion.CommitAsync(p_cancellationToken);
			return resultado;
		}
		catch
		{
			await transaccion.RollbackAsync(CancellationToken.None);
			p_contexto.ChangeTracker.Clear();
			throw;
		}
	}
}
