// Sustituto de Dalrazo.Identity.Modelos.Dominio (paquete del marco Dalrazo): las entidades de
// identidad a las que apunta el modelo OpenId, sobre las de ASP.NET Core Identity.
using Dalrazo.Modelos;
using Microsoft.AspNetCore.Identity;

namespace Dalrazo.Identity.Modelos.Dominio;

public class User<TUser> : IdentityUser where TUser : User<TUser>
{
	public User()
	{
		Id = ShortGuid.New();
		SecurityStamp = Guid.NewGuid().ToString();
	}

	public virtual UserProfile<TUser>? Profile { get; set; }

	public virtual ICollection<UserClaim<TUser>> Claims { get; set; } = new List<UserClaim<TUser>>();

	public virtual ICollection<UserLogin<TUser>> Logins { get; set; } = new List<UserLogin<TUser>>();

	public virtual ICollection<UserRole<TUser>> Roles { get; set; } = new List<UserRole<TUser>>();

	public virtual ICollection<UserScope<TUser>> Scopes { get; set; } = new List<UserScope<TUser>>();
}

public class UserProfile<TUser> where TUser : User<TUser>
{
	public virtual string UserId { get; set; } = null!;

	public virtual TUser? User { get; set; }

	public virtual string? Name { get; set; }
}

public class UserClaim<TUser> : IdentityUserClaim<string> where TUser : User<TUser>
{
	public virtual TUser? User { get; set; }

	/// <summary>
	/// Conjunto de entidades al que se limita el claim; null si no se limita.
	/// </summary>
	public virtual string? EntitySet { get; set; }

	public virtual string? EntityId { get; set; }
}

public class UserLogin<TUser> : IdentityUserLogin<string> where TUser : User<TUser>
{
	public virtual TUser? User { get; set; }
}

public class Role<TUser> : IdentityRole where TUser : User<TUser>
{
	public Role()
	{
		Id = ShortGuid.New();
	}

	public virtual ICollection<UserRole<TUser>>? Users { get; set; }

	public virtual ICollection<RoleScope<TUser>> Scopes { get; set; } = new List<RoleScope<TUser>>();
}

public class UserRole<TUser> : IdentityUserRole<string> where TUser : User<TUser>
{
	public virtual TUser? User { get; set; }

	public virtual Role<TUser>? Role { get; set; }
}

/// <summary>
/// Alcance concedido a un rol.
/// </summary>
public class RoleScope<TUser> where TUser : User<TUser>
{
	public virtual string RoleId { get; set; } = null!;

	public virtual Role<TUser>? Role { get; set; }

	public virtual string ScopeId { get; set; } = null!;

	public virtual Scope<TUser>? Scope { get; set; }
}

/// <summary>
/// Alcance concedido a un usuario; EntityId null lo concede sin restricción de entidad.
/// </summary>
public class UserScope<TUser> where TUser : User<TUser>
{
	public virtual string Id { get; set; } = ShortGuid.New();

	public virtual string UserId { get; set; } = null!;

	public virtual TUser? User { get; set; }

	public virtual string ScopeId { get; set; } = null!;

	public virtual Scope<TUser>? Scope { get; set; }

	public virtual string? EntityId { get; set; }
}

/// <summary>
/// Alcance: su Id es también el nombre del scope de OpenId Connect.
/// </summary>
public class Scope<TUser> where TUser : User<TUser>
{
	public virtual string Id { get; set; } = null!;

	public virtual string? DisplayName { get; set; }

	public virtual string? Description { get; set; }

	/// <summary>
	/// Permisos que concede el alcance.
	/// </summary>
	public virtual List<string> Permisos { get; set; } = [];
}
