using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;
using Microsoft.EntityFrameworkCore;

namespace Dalrazo.OpenId.Brokers.BasesDeDatos;

/// <summary>
/// Broker de base de datos de OpenId sobre el contexto EF del anfitrión. Cada escritura se guarda
/// en el acto; la unidad de trabajo (<see cref="Dalrazo.Bd.Servicios.IUnidadDeTrabajo"/>) es la que
/// agrupa varias en una transacción.
/// </summary>
public class BrokerBaseDeDatosEF<TContext, TUser> : Dalrazo.Identity.Brokers.BasesDeDatos.BrokerBaseDeDatosEF<TContext, TUser>,
	IBrokerBaseDeDatos<TUser>
	where TContext : DbContext where TUser : User<TUser>
{
	public BrokerBaseDeDatosEF(TContext p_contexto) : base(p_contexto)
	{
	}

	public IQueryable<Application<TUser>> Applications => Contexto.Set<Application<TUser>>();

	public Task<Application<TUser>> InsertApplicationAsync(Application<TUser> application, CancellationToken cancellationToken = default)
		=> InsertaAsync(application, cancellationToken);

	public Task<Application<TUser>> UpdateApplicationAsync(Application<TUser> application, string concurrencyToken, CancellationToken cancellationToken = default)
		=> ActualizaAsync(application, concurrencyToken, cancellationToken);

	public Task<Application<TUser>> DeleteApplicationAsync(Application<TUser> application, CancellationToken cancellationToken = default)
		=> EliminaAsync(application, cancellationToken);

	public IQueryable<Authorization<TUser>> Authorizations => Contexto.Set<Authorization<TUser>>();

	public Task<Authorization<TUser>> InsertAuthorizationAsync(Authorization<TUser> authorization, CancellationToken cancellationToken = default)
		=> InsertaAsync(authorization, cancellationToken);

	public Task<Authorization<TUser>> UpdateAuthorizationAsync(Authorization<TUser> authorization, string concurrencyToken, CancellationToken cancellationToken = default)
		=> ActualizaAsync(authorization, concurrencyToken, cancellationToken);

	public Task<Authorization<TUser>> DeleteAuthorizationAsync(Authorization<TUser> authorization, CancellationToken cancellationToken = default)
		=> EliminaAsync(authorization, cancellationToken);

	public IQueryable<AuthorizationScope<TUser>> AuthorizationScopes => Contexto.Set<AuthorizationScope<TUser>>();

	public Task<AuthorizationScope<TUser>> InsertAuthorizationScopeAsync(AuthorizationScope<TUser> authorizationScope, CancellationToken cancellationToken = default)
		=> InsertaAsync(authorizationScope, cancellationToken);

	public Task<AuthorizationScope<TUser>> UpdateAuthorizationScopeAsync(AuthorizationScope<TUser> authorizationScope, CancellationToken cancellationToken = default)
		=> ActualizaAsync(authorizationScope, null, cancellationToken);

	public Task<AuthorizationScope<TUser>> DeleteAuthorizationScopeAsync(AuthorizationScope<TUser> authorizationScope, CancellationToken cancellationToken = default)
		=> EliminaAsync(authorizationScope, cancellationToken);

	public IQueryable<Session<TUser>> Sessions => Contexto.Set<Session<TUser>>();

	public Task<Session<TUser>> InsertSessionAsync(Session<TUser> session, CancellationToken cancellationToken = default)
		=> InsertaAsync(session, cancellationToken);

	public Task<Session<TUser>> UpdateSessionAsync(Session<TUser> session, string concurrencyToken, CancellationToken cancellationToken = default)
		=> ActualizaAsync(session, concurrencyToken, cancellationToken);

	public Task<Session<TUser>> DeleteSessionAsync(Session<TUser> session, CancellationToken cancellationToken = default)
		=> EliminaAsync(session, cancellationToken);

	public IQueryable<Token<TUser>> Tokens => Contexto.Set<Token<TUser>>();

	public Task<Token<TUser>> InsertTokenAsync(Token<TUser> token, CancellationToken cancellationToken = default)
		=> InsertaAsync(token, cancellationToken);

	public Task<Token<TUser>> UpdateTokenAsync(Token<TUser> token, string concurrencyToken, CancellationToken cancellationToken = default)
		=> ActualizaAsync(token, concurrencyToken, cancellationToken);

	public Task<Token<TUser>> DeleteTokenAsync(Token<TUser> token, CancellationToken cancellationToken = default)
		=> EliminaAsync(token, cancellationToken);

	/// <summary>
	/// Inserta la entidad y las nuevas que alcanzan sus navegaciones; una entidad que ya se guardó así
	/// con otra (las filas de alcance de una autorización) no se inserta dos veces.
	/// </summary>
	private async Task<T> InsertaAsync<T>(T p_entidad, CancellationToken p_cancellationToken) where T : class
	{
		if (Contexto.Entry(p_entidad).State == EntityState.Unchanged)
		{
			return p_entidad;
		}
		Contexto.Add(p_entidad);
		await Contexto.SaveChangesAsync(p_cancellationToken);
		return p_entidad;
	}

	/// <summary>
	/// Copia los valores de la entidad a la fila que el contexto rastrea o lee por su clave, y la guarda
	/// comprobando en la base que su token de concurrencia sigue siendo p_tokenConcurrencia (el valor
	/// anterior al que ya lleva la entidad); si otro lo cambió o la fila ya no existe, lanza
	/// <see cref="DbUpdateConcurrencyException"/>. Las navegaciones de la entidad no se guardan.
	/// </summary>
	private async Task<T> ActualizaAsync<T>(T p_entidad, string? p_tokenConcurrencia, CancellationToken p_cancellationToken) where T : class
	{
		var entrada = await RastreadaAsync(p_entidad, p_cancellationToken);
		entrada.CurrentValues.SetValues(p_entidad);
		entrada.State = EntityState.Modified;
		if (p_tokenConcurrencia != null)
		{
			entrada.Property("ConcurrencyToken").OriginalValue = p_tokenConcurrencia;
		}
		await Contexto.SaveChangesAsync(p_cancellationToken);
		return p_entidad;
	}

	private async Task<T> EliminaAsync<T>(T p_entidad, CancellationToken p_cancellationToken) where T : class
	{
		var entrada = await RastreadaAsync(p_entidad, p_cancellationToken);
		entrada.State = EntityState.Deleted;
		await Contexto.SaveChangesAsync(p_cancellationToken);
		return p_entidad;
	}

	/// <summary>
	/// La entrada que el contexto rastrea con la clave de p_entidad (la lee si no la rastrea).
	/// </summary>
	private async Task<Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<T>> RastreadaAsync<T>(T p_entidad, CancellationToken p_cancellationToken) where T : class
	{
		var entrada = Contexto.Entry(p_entidad);
		if (entrada.State != EntityState.Detached)
		{
			return entrada;
		}
		var clave = entrada.Metadata.FindPrimaryKey()!.Properties.Select(p => entrada.Property(p.Name).CurrentValue).ToArray();
		var rastreada = await Contexto.Set<T>().FindAsync(clave, p_cancellationToken)
			?? throw new DbUpdateConcurrencyException("La fila ya no existe.");
		return Contexto.Entry(rastreada);
	}
}
