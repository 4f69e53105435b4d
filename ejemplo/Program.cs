using Dalrazo.Bd.Servicios;
using Dalrazo.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Ejemplo;
using Dalrazo.OpenId.OpenIddict.Extensions;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

// La parte del anfitrión: base de datos, identidad, unidad de trabajo y broker de eventos.
builder.Services.AddDbContext<AppDbContext>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("OpenId")));
builder.Services.AddIdentityCore<AppUser>()
	.AddRoles<Role<AppUser>>()
	.AddEntityFrameworkStores<AppDbContext>();
builder.Services.AddScoped<IUnidadDeTrabajo, UnidadDeTrabajoEF<AppDbContext>>();
builder.Services.AddSingleton<IBrokerEventosInternos, BrokerEventosInternos>();
builder.Services.AddScoped<IBrokerBaseDeDatos<AppUser>, BrokerBaseDeDatosEF<AppDbContext, AppUser>>();

// El núcleo OpenIddict del módulo.
builder.Services.AddOpenIdCore<AppDbContext, AppUser>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
	await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreatedAsync();
}

app.Run();

public partial class Program
{
}
