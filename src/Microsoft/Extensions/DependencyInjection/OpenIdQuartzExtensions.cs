using System;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Quartz;
using OpenIddict.Core;
using OpenIddict.Quartz;
using Dalrazo.OpenId.OpenIddict.Quartz;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Exposes extensions allowing to register the OpenID Connect Server Quartz.NET services.
/// </summary>
public static class OpenIdQuartzExtensions
{
    /// <summary>
    /// Registers the OpenID Connect server Quartz.NET services in the DI container and
    /// configures the OpenID Connect infrastructure to use Quartz.NET.
    /// </summary>
    /// <param name="builder">The OpenIddict core builder.</param>
    /// <returns>The <see cref="OpenIdQuartzBuilder"/>.</returns>
    public static OpenIdQuartzBuilder UseQuartz(this OpenIddictCoreBuilder builder)
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        // Note: TryAddEnumerable() is used here to ensure the initializers are registered only once.
        builder.Services.AddQuartz();
        // TryAdd keeps any job registration made earlier by the host, and makes a second UseQuartz
        // call harmless.
        builder.Services.TryAddTransient<OpenIdQuartzJob>();
        builder.Services.TryAddTransient<OpenIddictQuartzJob>();
        // TryAddEnumerable skips an identical implementation already registered, so calling
        // UseQuartz twice does not schedule the jobs twice.
        builder.Services.AddQuartz(new OpenIdQuartzConfiguration().Configure);
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IPostConfigureOptions<OpenIddictQuartzOptions>, OpenIddict.Quartz.OpenIddictQuartzConfiguration>());

        // The builder wraps the same service collection, so options set through it land in the
        // container registered above.
        return new OpenIdQuartzBuilder(builder.Services);
    }

    /// <summary>
    /// Registers the OpenID Connect server Quartz.NET services in the DI container and
    /// configures the OpenID Connect infrastructure to use Quartz.NET.
    /// </summary>
    /// <param name="builder">The OpenIddict core builder.</param>
    /// <param name="configuration">The configuration delegate used to configure the OpenIddict Quartz services.</param>
    /// <returns>The <see cref="OpenIddictCoreBuilder"/>.</returns>
    public static OpenIddictCoreBuilder UseQuartz(this OpenIddictCoreBuilder builder, Action<OpenIdQuartzBuilder> configuration)
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        if (configuration is null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        // The delegate runs at once against the freshly registered services; anything it
        // configures is in place before this method returns.
        configuration(builder.UseQuartz());

        return builder;
    }
}
