using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Inyecciones.Servicios;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Servicios.Dominio;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;

namespace Dalrazo.OpenId.Servicios.Seeders;

/// <summary>
/// Datos de configuración inicial de la aplicación de frontend principal.
/// </summary>
public class OpcionesSeederFrontPrincipal
{
    /// <summary>
    /// Id de la aplicación de frontend principal
    /// </summary>
    public string? IdCliente { get; set; }

    /// <summary>
    /// Secreto hasheado de la aplicación de frontend principal.
    /// </summary>
    public string? SecretoCliente { get; set; }

    /// <summary>
    /// Nombre de la aplicación de frontend principal.
    /// </summary>
    public string? Nombre { get; set; }

    /// <summary>
    /// Imagen de la aplicación de frontend principal.
    /// </summary>
    public string? Imagen { get; set; }
}

/// <summary>
/// Proceso encolado de arranque que crea la aplicación de frontend principal.
/// </summary>
public class SeederFrontPrincipal<TUser, TUsuario>
    : IProcesoDeArranqueEncolado,
        ILoggable
    where TUser : User<TUser>
    where TUsuario : Identity.Modelos.Dtos.Usuario<TUsuario>
{
    private readonly IServicioLogs _logs;
    private readonly IServicioApplications<TUser> _servicioApplications;
    private readonly IServicioRoles<TUser> _servicioRoles;
    private readonly IServicioUserRoles<TUser> _servicioUserRoles;
    private readonly Microsoft.Extensions.Options.IOptions<OpcionesSeederFrontPrincipal> _opciones;

    public SeederFrontPrincipal(
        IServicioApplications<TUser> servicioApplications,
        IServicioLogs logs,
        Microsoft.Extensions.Options.IOptions<OpcionesSeederFrontPrincipal> opciones,
        IServicioRoles<TUser> servicioRoles,
        IServicioUserRoles<TUser> servicioUserRoles
    )
    {
        _servicioApplications = servicioApplications;
        _logs = logs;
        _opciones = opciones;
        _servicioRoles = servicioRoles;
        _servicioUserRoles = servicioUserRoles;
    }

    /// <summary>
    /// Servicio de logging con el que realizar los registros de operaciones.
    /// </summary>
    public IServicioLogs Logs => _logs;

    /// <summary>
    /// Preferencia para el orden de operación.
    /// </summary>
    /// <remarks>
    /// A menor número, mayor antelación.
    /// </remarks>
    public int Orden => -10;

    /// <param name="stoppingToken">Indicador de cancelación.</param>
    public Task ExecuteAsync(CancellationToken stoppingToken) =>
        this.TryCatchAsync(
            async () =>
            {
                // Valida los datos del seeder.
                ValidaOpciones(_opciones.Value);

                // Obtiene la aplicación principal.
                var existente = await _servicioApplications
                    .GetApplications()
                    .FirstOrDefaultAsync(a => a.ClientId == _opciones.Value.IdCliente, stoppingToken);

                // Crea o actualiza su entidad correspondiente.
                var application = new Application<TUser>
                {
                    ApplicationType = ApplicationType.MainFront,
                    ClientId = _opciones.Value.IdCliente,
                    ClientType = ClientType.Confidential,
                    DisplayName = _opciones.Value.Nombre,
                    Image = _opciones.Value.Imagen,
                };
                // The lookup is by client id, so changing IdCliente in configuration creates a
                // second application rather than renaming the existing one. ValidaOpciones has
                // already rejected an empty secret, which the null-forgiving operator relies on.
                if (existente is null)
                    application = await _servicioApplications.CreateApplicationAsync(
                        application,
                        _opciones.Value.SecretoCliente!,
                        stoppingToken
                    );
                else
                {
                    // Only these five fields are overwritten, and other stored fields of the
                    // existing application keep their values. The configured secret is passed
                    // again on every run.
                    existente.ApplicationType = application.ApplicationType;
                    existente.ClientId = application.ClientId;
                    existente.ClientType = application.ClientType;
                    existente.DisplayName = application.DisplayName;
                    existente.Image = application.Image;
                    // Both branches reassign application to the entity the service returns, so the
                    // UserId checked below comes from that result rather than the locally built
                    // object.
                    application = await _servicioApplications.UpdateApplicationAsync(
                        existente,
                        _opciones.Value.SecretoCliente!,
                        stoppingToken
                    );
                }

                // Comprueba si el UserId es nulo
                ValidaUserId(application.UserId);

                // Encuentra el rol con el nombre SuperAdministrador
                var role = await _servicioRoles
                    .GetRoles()
                    .Include(r => r.Users)
                    .FirstOrDefaultAsync(r => r.Name == "SuperAdministrador", stoppingToken);

                // A missing "SuperAdministrador" role stops the seeder here, after the application
                // has already been created or updated.
                ValidaRole(role);

                // Verificar si el usuario ya tiene el rol y si no, añadirlo
                if (
                    (role.Users == null || !role.Users.Any(r => r.UserId == application.UserId))
                    && (role.Users == null || !role.Users.Any(r => r.UserId == application.UserId))
                )
                {
                    // The role is added only when the application's user is not among the role's
                    // users loaded through Include, so running the seeder again does not add a
                    // duplicate assignment.
                    await _servicioUserRoles.CreateUserRoleAsync(
                        new UserRole<TUser>
                        {
                            UserId = application.UserId,
                            RoleId = role.Id,
                        },
                        stoppingToken
                    );
                }
            },
            TratarExcepcion
        );

    /// <summary>
    /// Convierte y registra la excepción producida según su tipo.
    /// </summary>
    /// <param name="exception">Excepción producida.</param>
    private Exception TratarExcepcion(Exception exception) =>
        exception switch
        {
            ExcepcionDeModelo =>
                this.CreaYRegistraExcepcionDeValidacion<SeederFrontPrincipal<TUser, TUsuario>>(exception),
            ExcepcionDeValidacion validacion => validacion.InnerException switch
            {
                ExcepcionModeloNoValido =>
                    this.CreaYRegistraExcepcionDeServicio<SeederFrontPrincipal<TUser, TUsuario>>(exception),
                ExcepcionModeloNoExiste =>
                    this.CreaYRegistraExcepcionDeValidacion<SeederFrontPrincipal<TUser, TUsuario>>(
                        new ExcepcionModeloNoExiste(exception)
                    ),
                ExcepcionModeloYaExiste =>
                    this.CreaYRegistraExcepcionDeValidacion<SeederFrontPrincipal<TUser, TUsuario>>(
                        new ExcepcionModeloYaExiste(exception)
                    ),
                _ => this.CreaYRegistraExcepcionDeValidacion<SeederFrontPrincipal<TUser, TUsuario>>(exception),
            },
            ExcepcionDeServicio =>
                this.CreaYRegistraExcepcionDeDependencia<SeederFrontPrincipal<TUser, TUsuario>>(exception),
            ExcepcionDeDependencia =>
                this.CreaYRegistraExcepcionDeDependencia<SeederFrontPrincipal<TUser, TUsuario>>(exception),
            _ => this.CreaYRegistraExcepcionDeServicio<SeederFrontPrincipal<TUser, TUsuario>>(exception),
        };

    #region Validaciones

    /// <summary>
    /// Valida las opciones de configuración.
    /// </summary>
    /// <param name="opciones">Opciones a validar.</param>
    private void ValidaOpciones(OpcionesSeederFrontPrincipal opciones)
    {
        // Collects errors for every field so that a single exception reports a missing id and a
        // missing secret together.
        var errores = new Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary();

        // Null options throw at once because the field checks below would dereference them.
        if (opciones is null)
        {
            errores.AddModelError(string.Empty, "Las opciones no pueden ser nulas.");
            throw new ExcepcionModeloNoValido(errores);
        }

        // IsNullOrEmpty accepts whitespace-only values, so "   " passes as an id or secret.
        if (string.IsNullOrEmpty(opciones.IdCliente))
            errores.AddModelError(nameof(opciones.IdCliente), "El id de cliente no puede ser vacío.");

        if (string.IsNullOrEmpty(opciones.SecretoCliente))
            errores.AddModelError(
                nameof(opciones.SecretoCliente),
                "El secreto de cliente no puede ser vacío."
            );

        // Runs before any database access, so invalid configuration never reaches the application
        // service.
        if (errores.Count > 0)
            throw new ExcepcionModeloNoValido(errores);
    }

    /// <summary>
    /// Valida que el id de usuario no sea null
    /// </summary>
    /// <param name="userId">Id de usuario</param>
    private void ValidaUserId([NotNull] string? userId)
    {
        // Throws a plain Exception, which matches none of the typed cases in TratarExcepcion and
        // falls to its default branch, producing a service exception.
        if (userId is null)
            throw new Exception("UserId es nulo");
    }

    /// <summary>
    /// Valida que el role no sea null
    /// </summary>
    /// <param name="role">Rol a validar</param>
    private void ValidaRole([NotNull] Role<TUser>? role)
    {
        // The role lookup uses the exact name, so a role with different casing or spelling ends up
        // here.
        if (role is null)
            throw new ExcepcionModeloNoExiste();
    }
    #endregion
}
