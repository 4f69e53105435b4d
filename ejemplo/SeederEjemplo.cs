using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Inyecciones.Servicios;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Dalrazo.OpenId.Ejemplo;

/// <summary>
/// Lo que el módulo de identidad sembraría: el rol SuperAdministrador, con los alcances de la
/// sección Ejemplo:Rol, y el usuario de Ejemplo:Usuario en ese rol.
/// </summary>
public class SeederEjemplo(AppDbContext p_contexto, IConfiguration p_configuracion, UserManager<AppUser> p_usuarios,
	IServicioUsers<AppUser> p_servicioUsers) : IProcesoDeArranqueEncolado
{
	/// <summary>
	/// Después de los alcances y antes del front principal, que necesita el rol.
	/// </summary>
	public int Orden => -50;

	public async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		var rol = await p_contexto.Set<Role<AppUser>>().Include(r => r.Scopes)
			.FirstOrDefaultAsync(r => r.Name == "SuperAdministrador", stoppingToken);
		if (rol == null)
		{
			rol = new Role<AppUser> { Name = "SuperAdministrador", NormalizedName = "SUPERADMINISTRADOR" };
			p_contexto.Add(rol);
		}
		foreach (var alcance in p_configuracion.GetSection("Ejemplo:Rol:Alcances").Get<string[]>() ?? [])
		{
			if (!rol.Scopes.Any(s => s.ScopeId == alcance))
				rol.Scopes.Add(new RoleScope<AppUser> { RoleId = rol.Id, ScopeId = alcance });
		}
		await p_contexto.SaveChangesAsync(stoppingToken);

		var email = p_configuracion["Ejemplo:Usuario:Email"];
		if (string.IsNullOrEmpty(email) || await p_usuarios.FindByEmailAsync(email) != null) return;
		var usuario = new AppUser
		{
			UserName = p_configuracion["Ejemplo:Usuario:NombreUsuario"] ?? email,
			Email = email,
			EmailConfirmed = true,
			PasswordHash = p_usuarios.PasswordHasher.HashPassword(null!, p_configuracion["Ejemplo:Usuario:Contrasena"]!),
			Profile = new UserProfile<AppUser> { Name = p_configuracion["Ejemplo:Usuario:Nombre"] }
		};
		await p_servicioUsers.CreateUserAsync(usuario, stoppingToken);
		await p_usuarios.AddToRoleAsync(usuario, rol.Name!);
	}
}
