using Dalrazo.Identity.Modelos;
using Dalrazo.Configuraciones;
using Microsoft.EntityFrameworkCore;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd;

namespace Dalrazo.OpenId.Ejemplo;

/// <summary>
/// Contexto del anfitrión: las entidades de identidad y, sobre ellas, las de OpenId.
/// </summary>
public class AppDbContext : ContextoIdentity<AppUser>
{
	public AppDbContext(DbContextOptions<AppDbContext> p_opciones) : base(p_opciones)
	{
	}

	protected override void OnModelCreating(ModelBuilder p_builder)
	{
		base.OnModelCreating(p_builder);
		p_builder.UsaOpenId<AppUser>(OpcionesContextoBd.TipoBd.PostgreSql);
	}
}
