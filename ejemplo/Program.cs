/*
 * Host startup for the OpenId example. It registers an EF Core context on PostgreSQL using the
 * "OpenId" connection string, the framework modules, a startup seeder and a geolocation hosted
 * service. It then builds the app, makes sure the database exists and maps the controllers.
 */
using Dalrazo.Configuraciones;
using Dalrazo.Inyecciones.Servicios;
using Dalrazo.OpenId.Ejemplo;
using Dalrazo.Stubs.GeoIp;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

// La parte del anfitrión: base de datos, los módulos del marco y el contexto HTTP como servicio.
builder.Services.AddDbContext<AppDbContext>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("OpenId")));
builder.ConfiguraMvc();
builder.ConfiguraIdentity<AppDbContext, AppUser, AppUsuario>();
builder.ConfiguraEventos();
builder.ConfiguraUnidadDeTrabajo<AppDbContext>();
builder.ConfiguraOData();
builder.ConfiguraProcesosDeArranque();
builder.Services.AddMemoryCache();
builder.Services.AddHttpContextAccessor();
// Lets services take HttpContext directly. The factory runs once per scope and reads the context
// from the accessor.
builder.Services.AddScoped(s => s.GetRequiredService<IHttpContextAccessor>().HttpContext!);
builder.Services.AddScoped<IProcesoDeArranqueEncolado, SeederEjemplo>();
builder.Services.AddHostedService<ServidorGeoLocalizacion>();

// El módulo OpenId y su trabajo de purga.
builder.ConfiguraOpenId<AppDbContext, AppUser, AppUsuario>();
builder.ConfiguraQuartz();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
	// EnsureCreated builds the schema from the model only when the database does not exist yet. It
	// runs before Run so the first requests find the tables.
	await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreatedAsync();
}

app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program
{
}
