// Sustituto de Dalrazo.Identity.Servicios (paquete del marco Dalrazo): los servicios de usuarios,
// perfiles, roles, logins y alcances sobre el mismo contexto que usa el UserManager, y el seeder
// que convierte los alcances configurados en filas Scope.
using Dalrazo.Eventos;
using Dalrazo.Identity.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Inyecciones.Servicios;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Dalrazo.Identity.Servicios.Dominio
{
	public interface IServicioUsers<TUser> where TUser : User<TUser>
	{
		IQueryable<TUser> GetUsers();

		Task<TUser?> GetUserAsync(string id, CancellationToken cancellationToken = default);

		/// <summary>
		/// Crea el usuario con su perfil, claims y logins, y publica <see cref="EventoUserCreated"/>.
		/// </summary>
		Task<TUser> CreateUserAsync(TUser user, CancellationToken cancellationToken = default);

		Task RemoveUserAsync(string id, CancellationToken cancellationToken = default);
	}

	public interface IServicioUserProfiles<TUser> where TUser : User<TUser>
	{
		IQueryable<UserProfile<TUser>> GetUserProfiles();

		Task UpdateUserProfileAsync(UserProfile<TUser> userProfile, CancellationToken cancellationToken = default);
	}

	public interface IServicioRoles<TUser> where TUser : User<TUser>
	{
		IQueryable<Role<TUser>> GetRoles();
	}

	public interface IServicioUserRoles<TUser> where TUser : User<TUser>
	{
		Task CreateUserRoleAsync(UserRole<TUser> userRole, CancellationToken cancellationToken = default);
	}

	public interface IServicioUserLogins<TUser> where TUser : User<TUser>
	{
		Task CreateUserLoginAsync(UserLogin<TUser> userLogin, CancellationToken cancellationToken = default);
	}

	public interface IServicioUserScopes<TUser> where TUser : User<TUser>
	{
		IQueryable<UserScope<TUser>> GetUserScopes();

		Task CreateUserScopeAsync(UserScope<TUser> userScope, CancellationToken cancellationToken = default);
	}

	public interface IServicioScopes<TUser> where TUser : User<TUser>
	{
		IQueryable<Scope<TUser>> GetScopes();
	}

	/// <summary>
	/// Los servicios de identidad sobre el contexto EF del anfitrión y su UserManager.
	/// </summary>
	public class ServiciosIdentityEF<TContext, TUser>(TContext p_contexto, UserManager<TUser> p_usuarios, IBrokerEventosInternos p_eventos)
		: IServicioUsers<TUser>, IServicioUserProfiles<TUser>, IServicioRoles<TUser>, IServicioUserRoles<TUser>,
			IServicioUserLogins<TUser>, IServicioUserScopes<TUser>, IServicioScopes<TUser>
		where TContext : DbContext where TUser : User<TUser>
	{
		public IQueryable<TUser> GetUsers() => p_contexto.Set<TUser>();

		public Task<TUser?> GetUserAsync(string id, CancellationToken cancellationToken = default)
			=> p_contexto.Set<TUser>().FirstOrDefaultAsync(u => u.Id == id, cancellationToken);

		public async Task<TUser> CreateUserAsync(TUser user, CancellationToken cancellationToken = default)
		{
			var resultado = await p_usuarios.CreateAsync(user);
			if (!resultado.Succeeded)
			{
				throw new InvalidOperationException(string.Join(" ", resultado.Errors.Select(e => e.Description)));
			}
			await p_eventos.PublishAsync(new EventoUserCreated { Id = user.Id }, cancellationToken);
			return user;
		}

		public async Task RemoveUserAsync(string id, CancellationToken cancellationToken = default)
		{
			var user = await p_usuarios.FindByIdAsync(id);
			if (user != null)
			{
				await p_usuarios.DeleteAsync(user);
			}
		}

		public IQueryable<UserProfile<TUser>> GetUserProfiles() => p_contexto.Set<UserProfile<TUser>>();

		public Task UpdateUserProfileAsync(UserProfile<TUser> userProfile, CancellationToken cancellationToken = default)
		{
			p_contexto.Update(userProfile);
			return p_contexto.SaveChangesAsync(cancellationToken);
		}

		public IQueryable<Role<TUser>> GetRoles() => p_contexto.Set<Role<TUser>>();

		public Task CreateUserRoleAsync(UserRole<TUser> userRole, CancellationToken cancellationToken = default)
			=> GuardaAsync(userRole, cancellationToken);

		public Task CreateUserLoginAsync(UserLogin<TUser> userLogin, CancellationToken cancellationToken = default)
			=> GuardaAsync(userLogin, cancellationToken);

		public IQueryable<UserScope<TUser>> GetUserScopes() => p_contexto.Set<UserScope<TUser>>();

		public Task CreateUserScopeAsync(UserScope<TUser> userScope, CancellationToken cancellationToken = default)
			=> GuardaAsync(userScope, cancellationToken);

		public IQueryable<Scope<TUser>> GetScopes() => p_contexto.Set<Scope<TUser>>();

		private async Task GuardaAsync(object p_entidad, CancellationToken p_cancellationToken)
		{
			p_contexto.Add(p_entidad);
			await p_contexto.SaveChangesAsync(p_cancellationToken);
		}
	}
}

namespace Dalrazo.Identity.Servicios.Seeders
{
	/// <summary>
	/// Alcances que se crean o actualizan como filas Scope al arrancar.
	/// </summary>
	public class OpcionesSeederAlcances<TUsuario> : List<Alcance<TUsuario>> where TUsuario : Usuario<TUsuario>
	{
	}

	/// <summary>
	/// Crea o actualiza una fila Scope por cada alcance configurado.
	/// </summary>
	public class SeederAlcances<TContext, TUser, TUsuario>(TContext p_contexto, IOptions<OpcionesSeederAlcances<TUsuario>> p_opciones)
		: IProcesoDeArranqueEncolado
		where TContext : DbContext where TUser : User<TUser> where TUsuario : Usuario<TUsuario>
	{
		/// <summary>
		/// Antes que los procesos que usan los alcances, como el seeder del front principal.
		/// </summary>
		public int Orden => -100;

		public async Task ExecuteAsync(CancellationToken stoppingToken)
		{
			foreach (var alcance in p_opciones.Value)
			{
				var scope = await p_contexto.Set<Scope<TUser>>().FirstOrDefaultAsync(s => s.Id == alcance.Id, stoppingToken);
				if (scope == null)
				{
					scope = new Scope<TUser> { Id = alcance.Id };
					p_contexto.Add(scope);
				}
				scope.DisplayName = alcance.Nombre;
				scope.Description = alcance.Descripcion;
				scope.Permisos = [.. alcance.Permisos];
			}
			await p_contexto.SaveChangesAsync(stoppingToken);
		}
	}
}
