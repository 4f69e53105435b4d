using AutoMapper;
using Microsoft.AspNetCore.OData;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Quartz;
using Dalrazo.Configuraciones;
using Dalrazo.Configuraciones.ConfiguracionesOdata;
using Dalrazo.OData.Configuraciones;
using Dalrazo.OpenId.Conventions;
using Dalrazo.OpenId.Mappings;
using OpenIdApp = Dalrazo.OpenId.Models.Dtos.Application;
using OpenIdScope = Dalrazo.OpenId.Models.Dtos.Scope;
using OpenIdSession = Dalrazo.OpenId.Models.Dtos.Session;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Models;
using Dalrazo.OpenId.Models.Dtos;
using Dalrazo.OpenId.Services;
using Dalrazo.OpenId.UseCases;

namespace Dalrazo.OpenId.Configurations;

/// <summary>
/// Provides extension methods for configuring OpenIddict services and endpoints in an ASP.NET Core application.
/// </summary>
/// <remarks>This class contains static methods that simplify the process of registering and customizing OpenIddict-based
/// authentication and authorization solutions within an application's service collection and request pipeline. These
/// extensions aim to make it easier to set up OpenIddict-related services, endpoints, and configurations with minimal
/// boilerplate code.</remarks>
public static partial class OpenIdExtensions
{
    /// <summary>
    /// Registers custom management services for OpenIddict applications, scopes, and sessions,
    /// along with associated mappings, validation, and OData configuration.
    /// </summary>
    /// <param name="services">
    /// The <see cref="IServiceCollection"/> to which the OpenId management services will be added.
    /// </param>
    /// <returns>
    /// The updated <see cref="IServiceCollection"/> containing OpenIddict management services.
    /// </returns>
    public static IServiceCollection AddOpenIdManagement(this IServiceCollection services)
    {
        // TryAdd keeps any IServicioLogs the host registered earlier. The scoped registrations
        // below use Add, so calling this method twice registers them twice.
        services.TryAddScoped<IServicioLogs, ServicioLogs>();

        // Aplicaciones
        services.AddScoped<IApplicationService, ApplicationService>();
        services.AddScoped<IApplicationUseCases, ApplicationUseCases>();
        services.AddScoped<IScopeService, ScopeService>();
        services.AddScoped<IScopeUseCases, ScopeUseCases>();
        services.AddScoped<ISessionService, SessionService>();
        services.AddScoped<ISessionUseCases, SessionUseCases>();

        services.AddScoped<IPermissionValidator, PermissionValidator>();

        // Each convention is registered as a singleton and then passed to its own
        // IConfigureOptions<ODataOptions>. Both option configurators run when ODataOptions is
        // first resolved.
        services.AddSingleton<OpenIdPrefixConvention>();
        services.AddSingleton<IConfigureOptions<ODataOptions>, ConfiguradorODataOptionsConvention<OpenIdPrefixConvention>>();

        services.AddSingleton<OpenIdEnableConvention>();
        services.AddSingleton<IConfigureOptions<ODataOptions>, ConfiguradorODataOptionsConvention<OpenIdEnableConvention>>();

        // Registrar las configuraciones incluyendo enums
        services.Configure<OpcionesODataConventionModel>(opciones =>
        {
            // Every type is placed in NAMESPACE. The EDM lookups further down search by name and
            // NAMESPACE, so changing the namespace here without changing it there breaks startup.
            opciones.Builder.AddEntityType(typeof(OpenIdApp)).Namespace = NAMESPACE;
            opciones.Builder.AddEntityType(typeof(OpenIdScope)).Namespace = NAMESPACE;
            opciones.Builder.AddEntityType(typeof(OpenIdSession)).Namespace = NAMESPACE;
            opciones.Builder.AddComplexType(typeof(LocalizedString)).Namespace = NAMESPACE;
            opciones.Builder.AddEnumType(typeof(ApplicationType)).Namespace = NAMESPACE;
            opciones.Builder.AddEnumType(typeof(ClientType)).Namespace = NAMESPACE;
            opciones.Builder.AddEnumType(typeof(ConsentType)).Namespace = NAMESPACE;
        });

        services.AddOptions<OpcionesModeloEdm>().PostConfigure<IOptions<OpenIdEndpointOptions>>((opciones, opcionesOpenId) =>
        {
            // This is a PostConfigure, so it runs after every Configure of OpcionesModeloEdm and
            // edits the model that was already built, in place. If the model is still null at that
            // point, startup fails here instead of later with a missing route.
            var modelo = opciones.Modelo ?? throw new InvalidOperationException("El modelo EDM no ha sido configurado correctamente.");
            var namespaceContainer = modelo.DeclaredNamespaces.FirstOrDefault();

            // First throws on its own when no element matches, so the "as ... ?? throw" only fires
            // if an element with that name exists but is not an EdmEntityType. This lookup depends
            // on the three entity types having been registered under NAMESPACE in the
            // convention-model options above.
            var entidadApp = modelo.SchemaElements.First(s => s.Name == "Application" && s.Namespace == NAMESPACE) as EdmEntityType
                ?? throw new InvalidOperationException("No se encontró el tipo de entidad 'Application' en el modelo EDM.");

            var entidadScope = modelo.SchemaElements.First(s => s.Name == "Scope" && s.Namespace == NAMESPACE) as EdmEntityType
                ?? throw new InvalidOperationException("No se encontró el tipo de entidad 'Scope' en el modelo EDM.");

            var entidadSesiones = modelo.SchemaElements.First(s => s.Name == "Session" && s.Namespace == NAMESPACE) as EdmEntityType
                ?? throw new InvalidOperationException("No se encontró el tipo de entidad 'Session' en el modelo EDM.");

            // With no prefix, the sets "applications", "scopes" and "sessions" and the singleton
            // "me" go straight into the entity container. With a prefix, the same names hang as
            // navigations off the last nested type instead.
            if (string.IsNullOrWhiteSpace(opcionesOpenId.Value.Prefix))
            {
                // Crear entity sets para el contenedor de entidades
                var conjuntoApps = new EdmEntitySet(modelo.EntityContainer, "applications", entidadApp);
                ((IList<IEdmEntityContainerElement>)modelo.EntityContainer.Elements).Add(conjuntoApps);

                var conjuntoScopes = new EdmEntitySet(modelo.EntityContainer, "scopes", entidadScope);
                ((IList<IEdmEntityContainerElement>)modelo.EntityContainer.Elements).Add(conjuntoScopes);

                var conjuntoSesiones = new EdmEntitySet(modelo.EntityContainer, "sessions", entidadSesiones);
                ((IList<IEdmEntityContainerElement>)modelo.EntityContainer.Elements).Add(conjuntoSesiones);

                // Crear y configurar el singleton `me`
                var tipoMe = new EdmEntityType(NAMESPACE, "me");

                tipoMe.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                {
                    Name = "sessions",
                    Target = entidadSesiones,
                    TargetMultiplicity = EdmMultiplicity.Many
                });

                ((IList<IEdmSchemaElement>)modelo.SchemaElements).Add(tipoMe);
                // "me" is a singleton over its own entity type that has only the "sessions"
                // navigation, which keeps the current user's sessions apart from the full
                // "sessions" set.
                var singletonMe = new EdmSingleton(modelo.EntityContainer, "me", tipoMe);
                ((IList<IEdmEntityContainerElement>)modelo.EntityContainer.Elements).Add(singletonMe);
            }
            else
            {
                // Leading and trailing slashes are dropped before splitting, so "/admin/openid/"
                // and "admin/openid" give the same segments ["admin", "openid"]. A doubled slash
                // inside the prefix yields an empty segment, and that empty name reaches the type
                // and property constructors below.
                var rutas = opcionesOpenId.Value.Prefix.Trim('/').Split('/');
                // The first segment becomes the root singleton in the entity container. Every
                // later segment is nested inside it as a complex-typed property rather than a
                // container element, so each one becomes a path step under the singleton.
                var rutaSingleton = rutas[0];

                // Crear el tipo de entidad base para el `singleton`
                var entidadBase = new EdmEntityType(NAMESPACE, System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(rutaSingleton));
                ((IList<IEdmSchemaElement>)modelo.SchemaElements).Add(entidadBase);

                // Crear el `singleton` raíz
                var singletonRaiz = new EdmSingleton(modelo.EntityContainer, rutaSingleton.ToLower(), entidadBase);
                ((IList<IEdmEntityContainerElement>)modelo.EntityContainer.Elements).Add(singletonRaiz);

                // Procesar subniveles dinámicamente
                EdmStructuredType entidadActual = entidadBase;
                // In the prefixed case "me" is a non-nullable complex property at the end of the
                // chain, not a container singleton. Its type is named "Me", so a final prefix
                // segment named "me" would declare NAMESPACE.Me twice.
                EdmComplexType? entidadMe = null;

                for (int i = 1; i < rutas.Length; i++)
                {
                    // Each segment is reused as the property name in lower case and as the type
                    // name in title case. For example, "openid" gives the property "openid" of
                    // type NAMESPACE.Openid. Two segments that are equal apart from case therefore
                    // declare the same type name twice.
                    rutaSingleton = rutas[i];

                    // Crear nueva entidad de tipo complejo para el subnivel
                    var nuevaEntidad = new EdmComplexType(NAMESPACE, System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(rutaSingleton));
                    ((IList<IEdmSchemaElement>)modelo.SchemaElements).Add(nuevaEntidad);

                    // Agregar como propiedad de la entidad actual
                    entidadActual.AddProperty(new EdmStructuralProperty(
                        entidadActual,
                        rutaSingleton.ToLower(),
                        new EdmComplexTypeReference(nuevaEntidad, isNullable: false)
                    ));

                    // Actualizar referencia para el próximo ciclo
                    entidadActual = nuevaEntidad;
                }

                // Añadir navegaciones a aplicaciones, scopes y sesiones
                entidadActual.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                {
                    Name = "applications",
                    Target = entidadApp,
                    TargetMultiplicity = EdmMultiplicity.Many
                });

                entidadActual.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                {
                    Name = "scopes",
                    Target = entidadScope,
                    TargetMultiplicity = EdmMultiplicity.Many
                });

                entidadActual.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                {
                    Name = "sessions",
                    Target = entidadSesiones,
                    TargetMultiplicity = EdmMultiplicity.Many
                });

                // Crear el tipo `Me`
                entidadMe = new EdmComplexType(NAMESPACE, "Me");
                entidadMe.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                {
                    Name = "sessions",
                    Target = entidadSesiones,
                    TargetMultiplicity = EdmMultiplicity.Many
                });
                ((IList<IEdmSchemaElement>)modelo.SchemaElements).Add(entidadMe);

                // Añadir la propiedad 'me' al final de la cadena
                entidadActual.AddProperty(new EdmStructuralProperty(
                    entidadActual,
                    "me",
                    new EdmComplexTypeReference(entidadMe, isNullable: false)
                ));
            }
        });

        // These profiles map the DTOs registered in the model above, LocalizedString included.
        ConfiguracionesAutoMapper.ConfiguraPerfilesAutoMapper(services,
        [
            new ApplicationProfile(),
            new ScopeProfile(),
            new SessionProfile(),
            new LocalizedStringProfile()
        ]);

        return services;
    }

    /// <summary>
    /// Registers OpenIddict core services in the specified <see cref="IServiceCollection"/>,
    /// including configuration for entities, stores, and scheduling support.
    /// </summary>
    /// <typeparam name="TContext">
    /// The type of the Entity Framework Core database context used by OpenIddict.
    /// </typeparam>
    /// <param name="services">
    /// The <see cref="IServiceCollection"/> to which the OpenId core services will be added.
    /// </param>
    /// <param name="setupAction">
    /// An optional action to customize <see cref="OpenIdOptions"/> used during service registration.
    /// </param>
    /// <returns>
    /// The updated <see cref="IServiceCollection"/> containing OpenId core services.
    /// </returns>
    public static IServiceCollection AddOpenIdCore<TContext>(
        this IServiceCollection services,
        Action<OpenIdOptions>? setupAction = null)
        where TContext : DbContext
    {
        // This is checked explicitly because the extension can be called as a static method with a
        // null argument.
        if (services == null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        // Options start at their defaults. When no setup action is passed they reach the overload
        // unchanged.
        var options = new OpenIdOptions();

        // Ejecuta la acción de configuración si se proporcionó
        setupAction?.Invoke(options);

        return services.AddOpenIdCore<TContext>(options);
    }
}
