/*
 * Maps the application entity to a table with an optional name prefix and schema. It sets the key,
 * column lengths and a unique client-id index. Array, dictionary and key-set properties become
 * compact JSON text on save and are parsed back on load, all through one shared serializer options
 * instance. Free-length text columns go through IsUnlimitedString with the database type given at
 * construction, and each application is tied one-to-one to a required user.
 */
#region

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.EF.Extensiones;
using Dalrazo.Identity.Modelos;
using Dalrazo.OpenId.Modelos;
using Dalrazo.OpenId.Modelos.Dominio;
using Microsoft.IdentityModel.Tokens;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd.OpcionesContextoBd;

#endregion

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations;

/// <summary>
///     Provides the Entity Framework Core configuration for <see cref="Application" />.
/// </summary>
public class OpenIdEntityFrameworkCoreApplicationConfiguration<TUser>
    : IEntityTypeConfiguration<Application<TUser>> where TUser: OpenIdUser<TUser>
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
    /// Database type handed to IsUnlimitedString for every free-length text column, so those
    /// columns follow whatever that helper picks for the chosen database.
    /// </summary>
    private readonly TipoBd _tipoBd;

    /// <summary>
    /// Prepended to the table name in Configure; a null prefix adds nothing, because concatenating
    /// null with a string yields that string unchanged.
    /// </summary>
    private readonly string _tablePrefix;
    private readonly string? _squema;

    public OpenIdEntityFrameworkCoreApplicationConfiguration(TipoBd tipoBd,
        string? tablePrefix = null, string? squema = null)
    {
        _tipoBd = tipoBd;
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    /// <summary>
    ///     Configures the entity type <see cref="Application" />.
    /// </summary>
    /// <param name="builder">The builder to be used to configure the entity type.</param>
    /// <exception cref="ArgumentNullException">Thrown if the <paramref name="builder" /> parameter is null</exception>
    public void Configure(EntityTypeBuilder<Application<TUser>> builder)
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        // Example: prefix "Auth" and schema "id" give table id.AuthOpenIdApplications; with both
        // left null the table is OpenIdApplications in the provider's default schema.
        builder.ToTable(_tablePrefix + "OpenIdApplications", _squema);

        builder.HasKey(application => application.Id);

        builder.Property(application => application.Id)
            .HasMaxLength(256)
            .IsRequired();

        // Stored as its string form rather than a number, so the 50-character limit applies to
        // that text.
        builder.Property(application => application.ApplicationType)
            .HasMaxLength(50)
            .HasConversion<string>();

        // Unique index: the database rejects a second application whose ClientId is already in
        // use.
        builder.HasIndex(application => new { application.ClientId })
            .IsUnique();

        builder.Property(application => application.ClientSecretHash);

        builder.Property(application => application.ClientId)
            .HasMaxLength(100);

        builder.Property(application => application.ClientType)
            .HasMaxLength(50)
            .HasConversion<string>();

        // EF Core adds the original token value to the WHERE clause of updates and deletes; if
        // another writer changed the row first, nothing matches and SaveChanges throws
        // DbUpdateConcurrencyException.
        builder.Property(application => application.ConcurrencyToken)
            .HasMaxLength(50)
            .IsConcurrencyToken();

        builder.Property(application => application.DisplayName)
            .HasMaxLength(200);

        builder.Property(application => application.Image)
            .IsUnlimitedString(_tipoBd);

        // Serialized to JSON on save and parsed back on load; a null property maps to a null
        // column and back, and the shared options leave null members out of the written text.
        builder.Property(application => application.JsonWebKeySet)
            .HasConversion(
                jwk => jwk == null ? null : JsonSerializer.Serialize(jwk, _jsonSerializerOptions),
                jwk => jwk == null ? null : JsonSerializer.Deserialize<JsonWebKeySet>(jwk, _jsonSerializerOptions))
            .IsUnlimitedString(_tipoBd);

        // Same round trip as the key set; for example, a dictionary with key a and value b is
        // stored as {"a":"b"}.
        builder.Property(application => application.Settings)
            .HasConversion(
                settings => settings == null ? null : JsonSerializer.Serialize(settings, _jsonSerializerOptions),
                settings => settings == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(
                    settings, _jsonSerializerOptions))
            .IsUnlimitedString(_tipoBd);

        // Values are read back as JsonElement, so nested objects and arrays keep their JSON shape
        // instead of being forced into strings.
        builder.Property(application => application.Properties)
            .HasConversion(
                properties => properties == null ? null : JsonSerializer.Serialize(properties, _jsonSerializerOptions),
                properties => properties == null ? null : JsonSerializer
                    .Deserialize<Dictionary<string, JsonElement>>(properties, _jsonSerializerOptions))
            .IsUnlimitedString(_tipoBd);

        // Example: an array holding x and y is stored as ["x","y"] and read back as a string
        // array; both logout URI lists below use the same conversion.
        builder.Property(application => application.RedirectUris)
            .HasConversion(
                uris => uris == null ? null : JsonSerializer.Serialize(uris, _jsonSerializerOptions),
                uris => uris == null ? null : JsonSerializer.Deserialize<string[]>(uris, _jsonSerializerOptions))
            .IsUnlimitedString(_tipoBd);

        builder.Property(application => application.BackchannelLogoutUris)
            .HasConversion(
                uris => uris == null ? null : JsonSerializer.Serialize(uris, _jsonSerializerOptions),
                uris => uris == null ? null : JsonSerializer.Deserialize<string[]>(uris, _jsonSerializerOptions))
            .IsUnlimitedString(_tipoBd);

        builder.Property(application => application.PostLogoutRedirectUris)
            .HasConversion(
                uris => uris == null ? null : JsonSerializer.Serialize(uris, _jsonSerializerOptions),
                uris => uris == null ? null : JsonSerializer.Deserialize<string[]>(uris, _jsonSerializerOptions))
            .IsUnlimitedString(_tipoBd);

        builder.Property(application => application.BackchannelLogoutSessionRequired);

        // One-to-one with the user, with Application as the dependent side holding UserId;
        // IsRequired makes UserId non-null, and EF Core places a unique index on that foreign key,
        // so a user has at most one application.
        builder
            .HasOne(application => application.User)
            .WithOne(u => u.Application)
            .HasForeignKey<Application<TUser>>(application => application.UserId)
            .IsRequired()
            ;
    }
}
