// Sustituto del contexto de Dalrazo.Identity (paquete del marco Dalrazo): mapea las entidades de
// identidad sobre el IdentityDbContext de ASP.NET Core Identity.
using Dalrazo.Identity.Modelos.Dominio;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Dalrazo.Identity.Modelos;

public class ContextoIdentity<TUser> : IdentityDbContext<TUser, Role<TUser>, string, UserClaim<TUser>,
	UserRole<TUser>, UserLogin<TUser>, IdentityRoleClaim<string>, IdentityUserToken<string>>
	where TUser : User<TUser>
{
	public ContextoIdentity(DbContextOptions p_opciones) : base(p_opciones)
	{
	}

	protected override void OnModelCreating(ModelBuilder p_builder)
	{
		base.OnModelCreating(p_builder);

		p_builder.Entity<TUser>(b =>
		{
			b.HasMany(u => u.Claims).WithOne(c => c.User).HasForeignKey(c => c.UserId).IsRequired();
			b.HasMany(u => u.Logins).WithOne(l => l.User).HasForeignKey(l => l.UserId).IsRequired();
			b.HasMany(u => u.Roles).WithOne(r => r.User).HasForeignKey(r => r.UserId).IsRequired();
			b.HasOne(u => u.Profile).WithOne(p => p.User).HasForeignKey<UserProfile<TUser>>(p => p.UserId);
		});
		p_builder.Entity<Role<TUser>>()
			.HasMany(r => r.Users).WithOne(u => u.Role).HasForeignKey(u => u.RoleId).IsRequired();
		p_builder.Entity<UserProfile<TUser>>(b =>
		{
			b.ToTable("UserProfiles");
			b.HasKey(p => p.UserId);
		});
		p_builder.Entity<Scope<TUser>>(b =>
		{
			b.ToTable("Scopes");
			b.HasKey(s => s.Id);
			b.Property(s => s.Permisos).HasConversion(
				p => string.Join(' ', p),
				p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(),
				new ValueComparer<List<string>>((a, b) => a!.SequenceEqual(b!), p => p.Aggregate(0, (h, v) => HashCode.Combine(h, v)), p => p.ToList()));
		});
		p_builder.Entity<RoleScope<TUser>>(b =>
		{
			b.ToTable("RoleScopes");
			b.HasKey(s => new { s.RoleId, s.ScopeId });
			b.HasOne(s => s.Role).WithMany(r => r.Scopes).HasForeignKey(s => s.RoleId);
			b.HasOne(s => s.Scope).WithMany().HasForeignKey(s => s.ScopeId);
		});
		p_builder.Entity<UserScope<TUser>>(b =>
		{
			b.ToTable("UserScopes");
			b.HasKey(s => s.Id);
			b.HasOne(s => s.User).WithMany(u => u.Scopes).HasForeignKey(s => s.UserId);
			b.HasOne(s => s.Scope).WithMany().HasForeignKey(s => s.ScopeId);
		});
	}
}
