using Microsoft.Extensions.Configuration;
using Quartz;

namespace Dalrazo.Configuraciones;

/// <summary>
/// Clase de extensión que contiene métodos para configurar Quartz.NET en una aplicación web.
/// Registra Quartz.NET y su servicio alojado en el contenedor de servicios.
/// </summary>
public static class ConfiguracionesQuartz
{
    /// <param name="p_builder">Constructor de aplicaciones web ASP.NET.</param>
    /// <param name="p_setupAction">Acción de configuración para personalizar Quartz.NET.</param>
    /// <param name="p_configKey">Clave de configuración para cargar desde appsettings.</param>
    public static WebApplicationBuilder ConfiguraQuartz(
        this WebApplicationBuilder p_builder,
        Action<OpcionesQuartz>? p_setupAction = null,
        string? p_configKey = "Quartz"
    )
    {
        // Options are bound from configuration first, so the setup action below runs last and its
        // values override anything appsettings supplied.
        var opciones = new OpcionesQuartz();

        // Configura desde la sección indicada de appsettings, o desde la raíz si no se especifica una clave.
        if (p_configKey is not null)
            p_builder.Configuration.Bind(p_configKey, opciones);
        else
            p_builder.Configuration.Bind(opciones);

        // Realiza acciones de configuración adicionales si se proporcionan.
        p_setupAction?.Invoke(opciones);

        // Hands the bound options to the private overload, which does the actual service
        // registration.
        return p_builder.ConfiguraQuartz(opciones);
    }

    /// <summary>
    /// Configura Quartz.NET y sus servicios relacionados en el constructor de la aplicación web.
    /// </summary>
    /// <param name="p_builder">Constructor de aplicaciones web ASP.NET.</param>
    /// <param name="p_opciones">Opciones de configuración para Quartz.NET.</param>
    private static WebApplicationBuilder ConfiguraQuartz(
        this WebApplicationBuilder p_builder,
        OpcionesQuartz p_opciones
    )
    {
        p_builder.Services.AddQuartz();

        // Registra el servicio alojado de Quartz.NET, esperando a que terminen los trabajos al detenerse.
        p_builder.Services.AddQuartzHostedService(options =>
        {
            // On host shutdown the scheduler waits for running jobs to finish instead of
            // interrupting them, so stopping can take as long as the longest running job.
            options.WaitForJobsToComplete = true;
        });

        return p_builder;
    }

    /// <summary>
    /// Clase que almacena opciones de configuración para Quartz.NET.
    /// </summary>
    public class OpcionesQuartz { }
}
