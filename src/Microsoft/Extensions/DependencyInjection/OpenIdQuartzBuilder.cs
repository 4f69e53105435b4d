using System;
using System.ComponentModel;
using Quartz;
using Quartz.Impl;
using Dalrazo.OpenId.OpenIddict.Quartz;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Exposes the necessary methods required to configure the Quartz.NET integration.
/// </summary>
public sealed class OpenIdQuartzBuilder
{
    /// <summary>
    /// Creates a new instance of the <see cref="OpenIdQuartzBuilder"/> class.
    /// </summary>
    /// <param name="services">The services collection.</param>
    public OpenIdQuartzBuilder(IServiceCollection services)
        => Services = services ?? throw new ArgumentNullException(nameof(services));

    /// <summary>
    /// Gets the services collection.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IServiceCollection Services { get; }

    /// <summary>
    /// Amends the default OpenIddict Quartz.NET configuration.
    /// </summary>
    /// <param name="configuration">The delegate used to configure the OpenIddict Quartz.NET options.</param>
    /// <returns>The <see cref="OpenIdQuartzBuilder"/>.</returns>
    public OpenIdQuartzBuilder Configure(Action<OpenIdQuartzOptions> configuration)
    {
        if (configuration is null)
            throw new ArgumentNullException(nameof(configuration));

        // Each call adds another configure delegate rather than replacing earlier ones, so
        // repeated calls stack in registration order and later ones win on the same option.
        Services.Configure(configuration);

        return this;
    }

    /// <summary>
    /// Disables session pruning on the OpenID Connect server.
    /// </summary>
    /// <returns>The <see cref="OpenIdQuartzBuilder"/>.</returns>
    public OpenIdQuartzBuilder DisableSessionPruning()
        => Configure(options => options.DisableSessionPruning = true);

    /// <summary>
    /// Sets the minimum session lifespan.
    /// </summary>
    /// <param name="lifespan">The minimum session lifespan.</param>
    /// <returns>The <see cref="OpenIdQuartzBuilder"/>.</returns>
    public OpenIdQuartzBuilder SetMinimumSessionLifespan(TimeSpan lifespan)
    {
        // Lifespans under ten minutes are rejected here, before any options are touched, so an
        // invalid value never reaches the registered configuration.
        if (lifespan < TimeSpan.FromMinutes(10))
        {
            throw new ArgumentOutOfRangeException(nameof(lifespan), Dalrazo.OpenId.OpenIddict.Abstractions.Resources.ID0280);
        }

        // The lifespan is captured by the delegate and applied when the options are first
        // resolved, not at this call.
        return Configure(options => options.MinimumSessionLifespan = lifespan);
    }

    /// <summary>
    /// Amends the default OpenIddict Quartz.NET configuration.
    /// </summary>
    /// <param name="configuration">The delegate used to configure the OpenIddict Quartz.NET options.</param>
    /// <returns>The <see cref="OpenIdQuartzBuilder"/>.</returns>
    public OpenIdQuartzBuilder Configure(Action<OpenIddict.Quartz.OpenIddictQuartzOptions> configuration)
    {
        if (configuration is null)
            throw new ArgumentNullException(nameof(configuration));

        // This overload targets the OpenIddict options type rather than OpenIdQuartzOptions, so
        // both option sets can be tuned from the same builder.
        Services.Configure(configuration);

        return this;
    }

    /// <summary>
    /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="OpenIdQuartzBuilder"/>.
    /// </summary>
    /// <param name="obj">The <see cref="object"/> to compare with the current <see cref="OpenIdQuartzBuilder"/>.</param>
    /// <returns>
    /// <see langword="true"/> if the specified <see cref="object"/> is equal to the current <see cref="OpenIdQuartzBuilder"/>; otherwise, <see langword="false"/>.
    /// </returns>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override bool Equals(object? obj) => base.Equals(obj);

    /// <summary>
    /// Serves as the default hash function.
    /// </summary>
    /// <returns>
    /// A hash code for the current <see cref="OpenIdQuartzBuilder"/>.
    /// </returns>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>A string that represents the current object.</returns>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override string? ToString() => base.ToString();
}
