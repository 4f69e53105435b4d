/*
 * Maps the authorization entity to a prefixed table in an optional schema, with a key, a
 * concurrency token and a composite lookup index. Status and type are stored as text, and the
 * property bag is stored as JSON through the shared options. The creation date goes through a
 * database-specific helper. Each authorization must belong to one user and one application and may
 * belong to a session; deleting any of these parents deletes its authorizations.
 */
#region

using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.EF.Extensiones;
using Dalrazo.Identity.Modelos;
using Dalrazo.OpenId.Modelos;
using Dalrazo.OpenId.Modelos.Dominio;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd.OpcionesContextoBd;

#endregion

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations;

/// <summary>
///     Provides the Entity Framework Core configuration for <see cref="Authorization" />.
/// </summary>
public class OpenIdEntityFrameworkCoreAuthorizationConfiguration<TUser>
    : IEntityTypeConfiguration<Authorization<TUser>> where TUser: OpenIdUser<TUser>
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

    /// <summary>
    /// Passed to IsUnlimitedString and IsDateTimeOffset, so the Properties and CreationDate columns
    /// follow those helpers' choice for this database.
    /// </summary>
    private readonly TipoBd _tipoBd;

    /// <summary>
    /// With a null prefix the table is named just OpenIdAuthorizations; a null schema leaves the
    /// provider default in place.
    /// </summary>
    private readonly string _tablePrefix;
    private readonly string? _squema;

    public OpenIdEntityFrameworkCoreAuthorizationConfiguration(TipoBd tipoBd,
        string? tablePrefix = null,
        string? squema = null)
    {
        _tipoBd = tipoBd;
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    /// <summary>
    ///     Configures the entity type <see cref="Authorization" />.
    /// </summary>
    /// <param name="builder">The builder to be used to configure the entity type.</param>
    /// <exception cref="ArgumentNullException">Thrown if the <paramref name="builder" /> parameter is null</exception>
    public void Configure(EntityTypeBuilder<Authorization<TUser>> builder)
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        builder.ToTable(_tablePrefix + "OpenIdAuthorizations", _squema);

        builder.HasKey(authorization => authorization.Id);

        // Non-unique index whose column order matters: it serves queries that filter by
        // ApplicationId first, then optionally by Status, UserId and Type in that order.
        builder.HasIndex(authorization => new
        {
            authorization.ApplicationId,
            authorization.Status,
            authorization.UserId,
            authorization.Type
        });

        // Checked on every update and delete; a stale value makes SaveChanges throw
        // DbUpdateConcurrencyException.
        builder.Property(authorization => authorization.ConcurrencyToken)
            .HasMaxLength(50)
            .IsConcurrencyToken();

        builder.Property(authorization => authorization.Id)
            .HasMaxLength(256)
            .IsRequired();

        // Status, like Type below, is saved as its string form, capped at 50 characters.
        builder.Property(authorization => authorization.Status)
            .HasMaxLength(50)
            .HasConversion<string>();

        // Also the foreign key of the required user relation configured below.
        builder.Property(authorization => authorization.UserId)
            .HasMaxLength(400);

        builder.Property(authorization => authorization.Type)
            .HasMaxLength(50)
            .HasConversion<string>();

        // Null stays null in both directions; nested values come back as JsonElement, and null
        // members are omitted when written.
        builder.Property(authorization => authorization.Properties)
            .HasConversion(
                properties => properties == null ? null : JsonSerializer.Serialize(properties, _jsonSerializerOptions),
                properties => properties == null ? null : JsonSerializer
                    .Deserialize<Dictionary<string, JsonElement>>(properties, _jsonSerializerOptions))
            .IsUnlimitedString(_tipoBd);

        builder.Property(authorization => authorization.CreationDate)
            .IsDateTimeOffset(_tipoBd);

        // Required and cascading: removing a user removes all of its authorizations.
        builder
            .HasOne(authorization => authorization.User)
            .WithMany(u => u.Authorizations)
            .HasForeignKey(authorization => authorization.UserId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired();

        // Removing an application likewise removes all of its authorizations.
        builder.HasOne(authorization => authorization.Application)
            .WithMany(application => application.Authorizations)
            .HasForeignKey(authorization => authorization.ApplicationId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired();

        // Optional: SessionId may be null for authorizations without a session, but when a session
        // is deleted its authorizations are deleted with it.
        builder.HasOne(authorization => authorization.Session)
            .WithMany(session => session.Authorizations)
            .HasForeignKey(authorization => authorization.SessionId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired(false);
    }
}
