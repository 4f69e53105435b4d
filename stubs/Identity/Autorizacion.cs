// Sustituto de Dalrazo.Identity.Autorizacion y Dalrazo.Identity.Extensiones (paquete del marco
// Dalrazo): los permisos del usuario de cada petición, calculados de sus alcances y los de sus
// roles, el atributo que los exige y las extensiones que los leen.
using System.Security.Claims;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Modelos.Dominio;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dalrazo.Identity.Autorizacion
{
	/// <summary>
	/// Conjunto de permisos. <see cref="Todos"/> es el conjunto universal.
	/// </summary>
	public class Permisos
	{
		private readonly HashSet<string>? _ids;

		public Permisos(IEnumerable<Permiso> p_permisos)
		{
			_ids = p_permisos.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
		}

		private Permisos()
		{
		}

		public class Permiso
		{
			public string Id { get; set; } = null!;
		}

		/// <summary>
		/// Si el permiso se tiene sin restricción de entidad.
		/// </summary>
		public bool HayPermisoGlobal(string p_permiso) => _ids == null || _ids.Contains(p_permiso);

		public static Permisos Todos() => new();

		public static Permisos Interseccion(Permisos p_a, Permisos p_b)
		{
			if (p_a._ids == null) return p_b;
			if (p_b._ids == null) return p_a;
			return new Permisos(p_a._ids.Where(p_b._ids.Contains).Select(id => new Permiso { Id = id }));
		}
	}

	/// <summary>
	/// La acción solo se ejecuta si el usuario de la petición tiene el permiso; si no, 403.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
	public class PermisoAttribute(string p_permiso) : Attribute, IAsyncAuthorizationFilter
	{
		public string Permiso { get; } = p_permiso;

		public async Task OnAuthorizationAsync(AuthorizationFilterContext p_contexto)
		{
			var httpContext = p_contexto.HttpContext;
			if (httpContext.User.Identity?.IsAuthenticated != true)
			{
				p_contexto.Result = new ChallengeResult();
				return;
			}
			await FiltroContextoUsuario.CargaAsync(httpContext);
			if (!httpContext.GetPermisos().HayPermisoGlobal(Permiso))
			{
				p_contexto.Result = new ForbidResult();
			}
		}
	}

	/// <summary>
	/// Carga el contexto del usuario (sus permisos) de la petición.
	/// </summary>
	public interface ILoaderContextoUsuario
	{
		Task CargaAsync(CancellationToken p_cancellationToken = default);
	}

	/// <summary>
	/// Calcula los permisos de los usuarios de la petición: los de sus alcances sin restricción de
	/// entidad y los de los alcances de sus roles.
	/// </summary>
	public class LoaderContextoUsuario<TUser> : ILoaderContextoUsuario where TUser : User<TUser>
	{
		private readonly IBrokerBaseDeDatos<TUser> _baseDeDatosIdentity;
		private readonly HttpContext _httpContext;

		/// <summary>
		/// Usuarios de la petición cuyos permisos se calculan.
		/// </summary>
		protected readonly List<string> _userIds = [];

		public LoaderContextoUsuario(IBrokerBaseDeDatos<TUser> p_baseDeDatos, IMemoryCache p_cache, HttpContext p_httpContext,
			IOptions<IdentityOptions> p_opciones)
		{
			_baseDeDatosIdentity = p_baseDeDatos;
			_httpContext = p_httpContext;
			var userId = p_httpContext.User.FindFirstValue(p_opciones.Value.ClaimsIdentity.UserIdClaimType);
			if (userId != null) _userIds.Add(userId);
		}

		public async Task CargaAsync(CancellationToken p_cancellationToken = default)
		{
			_httpContext.Items[ExtensionesIdentity.ItemPermisos] = await GetPermisosUsuarioAsync(p_cancellationToken);
		}

		public virtual async Task<Permisos> GetPermisosUsuarioAsync(CancellationToken cancellationToken = default)
		{
			var ids = _userIds.ToArray();
			var alcances = await _baseDeDatosIdentity.UserScopes
				.Where(s => ids.Contains(s.UserId) && s.EntityId == null).Select(s => s.ScopeId)
				.Union(_baseDeDatosIdentity.UserRoles.Where(r => ids.Contains(r.UserId)).SelectMany(r => r.Role!.Scopes).Select(s => s.ScopeId))
				.ToListAsync(cancellationToken);
			var permisos = await _baseDeDatosIdentity.Scopes.Where(s => alcances.Contains(s.Id)).Select(s => s.Permisos).ToListAsync(cancellationToken);
			return new Permisos(permisos.SelectMany(p => p).Distinct().Select(p => new Permisos.Permiso { Id = p }));
		}
	}

	/// <summary>
	/// Filtro global de MVC: carga el contexto del usuario autenticado antes de cada acción.
	/// </summary>
	public class FiltroContextoUsuario : IAsyncResourceFilter
	{
		public async Task OnResourceExecutionAsync(ResourceExecutingContext p_contexto, ResourceExecutionDelegate p_siguiente)
		{
			await CargaAsync(p_contexto.HttpContext);
			await p_siguiente();
		}

		internal static async Task CargaAsync(HttpContext p_httpContext)
		{
			if (p_httpContext.User.Identity?.IsAuthenticated == true && !p_httpContext.Items.ContainsKey(ExtensionesIdentity.ItemPermisos))
			{
				await p_httpContext.RequestServices.GetRequiredService<ILoaderContextoUsuario>().CargaAsync(p_httpContext.RequestAborted);
			}
		}
	}
}

namespace Dalrazo.Identity.Extensiones
{
	public static class ExtensionesIdentity
	{
		internal const string ItemPermisos = "Dalrazo.Identity.Permisos";

		/// <summary>
		/// Id del usuario de la petición (el claim de usuario de <see cref="IdentityOptions"/>).
		/// </summary>
		public static string? GetUserId(this HttpContext p_httpContext)
		{
			var tipo = p_httpContext.RequestServices.GetService<IOptions<IdentityOptions>>()?.Value.ClaimsIdentity.UserIdClaimType
				?? ClaimTypes.NameIdentifier;
			return p_httpContext.User.FindFirstValue(tipo);
		}

		/// <summary>
		/// Permisos de la petición, cargados por <see cref="ILoaderContextoUsuario"/>; ninguno si no
		/// se cargaron.
		/// </summary>
		public static Permisos GetPermisos(this HttpContext p_httpContext)
			=> p_httpContext.Items[ItemPermisos] as Permisos ?? new Permisos([]);
	}
}

namespace Dalrazo.Identity.Extensiones.IdentityExtensions
{
	/// <summary>
	/// Opciones de los endpoints de identidad.
	/// </summary>
	public class IdentityEndpointOptions
	{
		/// <summary>
		/// Si es true, no se registran usuarios nuevos (tampoco desde un proveedor externo).
		/// </summary>
		public bool DisableRegister { get; set; }
	}
}
