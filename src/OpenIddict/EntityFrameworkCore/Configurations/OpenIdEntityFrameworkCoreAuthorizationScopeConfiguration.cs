#region

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.Identity.Modelos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos;
using Dalrazo.OpenId.Modelos.Dominio;

#endregion

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations;

/// <summary>
///     Provides the Entity Framework Core configuration for <see cref="AuthorizationScope" />.
/// </summary>
public class OpenIdEntityFrameworkCoreAuthorizationScopeConfiguration<TUser>
    : IEntityTypeConfiguration<AuthorizationScope<TUser>> where TUser: OpenIdUser<TUser>
{
    /// <summary>
    ///     Gets the JSON serializer options used for serializing data in the application.
    /// </summary>
    /// <remarks>
    ///     When serialized by <see cref="JsonSerializer" />, the output character
    ///     is encoded by default with <see cref="JavaScriptEncoder.Default" />
    ///     and <see langword="null" /> values are not serialized.
    /// </remarks>
    private readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    private readonly string _tablePrefix;
    private readonly string? _squema;

    public OpenIdEntityFrameworkCoreAuthorizationScopeConfiguration(OpcionesContextoBd.TipoBd tipoBd,
        string? tablePrefix = null, string? squema = null)
    {
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    /// <summary>
    ///     Configures the entity type <see cref="AuthorizationScope" />.
    /// </summary>
    /// <param name="builder">The builder to be used to configure the entity type.</param>
    /// <exception cref="ArgumentNullException">Thrown if the <paramref name="builder" /> parameter is null</exception>
    public void Configure(EntityTypeBuilder<AuthorizationScope<TUser>> builder)
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        // A null prefix yields "OpenIdAuthorizationScopes"; a null schema keeps the default.
        builder.ToTable(_tablePrefix + "OpenIdAuthorizationScopes", _squema);

        builder.HasKey(authorizationScope => authorizationScope.Id);

        // Each scope is granted at most once per authorization; the database rejects a duplicate
        // pair on save.
        builder.HasIndex(authorizationScope => new { authorizationScope.AuthorizationId, authorizationScope.ScopeId })
            .IsUnique();

        builder.Property(authorizationScope => authorizationScope.Id)
            .HasMaxLength(256)
            .IsRequired();

        // Removing an authorization removes its scope rows, so a user or application delete
        // cascades down to this table.
        builder.HasOne(authorizationScope => authorizationScope.Authorization)
            .WithMany(authorization => authorization.Scopes)
            .HasForeignKey(authorizationScope => authorizationScope.AuthorizationId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired();

        // No navigation back from Scope; deleting a scope removes every grant of it across all
        // authorizations.
        builder.HasOne<Scope<TUser>>(authorizationScope => authorizationScope.Scope)
            .WithMany()
            .HasForeignKey(authorizationScope => authorizationScope.ScopeId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired();
    }
}
