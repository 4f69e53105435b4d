/*
 * Maps the session and token entities to relational tables for Entity Framework Core. Each
 * configuration is built with a database type, an optional table prefix and an optional schema,
 * then applies them when EF Core calls Configure while building the model. Date columns and
 * unbounded text columns get provider-specific mappings chosen from the database type. Tokens link
 * to an application, a session and, optionally, to an authorization and a user, so deleting an
 * application, authorization or session removes its tokens.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd.OpcionesContextoBd;
using Dalrazo.EF.Extensiones;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations;

/// <summary>
/// Configures the session table. The user and application links are required, so a session row
/// cannot exist without both foreign keys.
/// </summary>
public class
    OpenIdEntityFrameworkCoreSessionConfiguration<TUser> : IEntityTypeConfiguration<Session<TUser>> where
    TUser : OpenIdUser<TUser>
{
    /// <summary>
    /// Passed to the column-mapping extensions so date and text columns match the target database
    /// provider.
    /// </summary>
    private readonly TipoBd _tipoBd;
    private readonly string? _tablePrefix;
    private readonly string? _squema;

    public OpenIdEntityFrameworkCoreSessionConfiguration(TipoBd tipoBd, string? tablePrefix = null,
        string? squema = null)
    {
        _tipoBd = tipoBd;
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    public void Configure(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<Session<TUser>> builder)
    {
        if (builder == null) throw new ArgumentNullException(nameof(builder));

        // Concatenation treats a null prefix as empty. For example, the prefix "Auth" gives
        // "AuthOpenIdSessions", and null gives "OpenIdSessions". A null schema is passed through
        // as is.
        builder.ToTable(_tablePrefix + "OpenIdSessions", _squema);

        builder.HasKey(session => session.Id);

        // A single composite index in this column order. It serves lookups that filter on Status
        // first, then narrow by user and provider identifiers.
        builder.HasIndex(session => new
        {
            session.Status,
            session.UserId,
            session.ProviderName,
            session.ProviderSessionId
        });

        // EF Core compares this value on update, so a row changed by someone else since it was
        // loaded fails the save instead of being overwritten.
        builder.Property(session => session.ConcurrencyToken).HasMaxLength(256).IsConcurrencyToken();
        builder.Property(session => session.Id).HasMaxLength(256).IsRequired();
        // A complex property has no table of its own. Its members become columns on the session
        // table, each with the length cap set below.
        builder.ComplexProperty(session => session.GeoLocation, b =>
        {
            b.Property(geo => geo.IpAddress).HasMaxLength(64);
            b.Property(geo => geo.Country).HasMaxLength(128);
            b.Property(geo => geo.Region).HasMaxLength(128);
            b.Property(geo => geo.City).HasMaxLength(128);
            b.Property(geo => geo.Latitude);
            b.Property(geo => geo.Longitude);
            b.Property(geo => geo.ZipCode).HasMaxLength(64);
            b.Property(geo => geo.Isp).HasMaxLength(256);
        });
        builder.Property(session => session.UserAgent);
        // Converted to text on save and parsed back on load. Any stored value must fit in 50
        // characters.
        builder.Property(session => session.Status).HasMaxLength(50).HasConversion<string>();
        builder.Property(session => session.ProviderName).HasMaxLength(128);
        builder.Property(session => session.ProviderSessionId).HasMaxLength(256);

        // The same provider-dependent date mapping is used for all three timestamps, here and in
        // the token table.
        builder.Property(session => session.CreationDate).IsDateTimeOffset(_tipoBd);
        builder.Property(session => session.ExpirationDate).IsDateTimeOffset(_tipoBd);
        builder.Property(session => session.RedemptionDate).IsDateTimeOffset(_tipoBd);

        builder.HasOne(session => session.User)
            .WithMany(u => u.Sessions)
            .HasForeignKey(session => session.UserId)
            .IsRequired();

        builder.HasOne(session => session.Application)
            .WithMany(application => application.Sessions)
            .HasForeignKey(session => session.ApplicationId)
            .IsRequired();
    }
}

public class
    OpenIdEntityFrameworkCoreTokenConfiguration<TUser> : IEntityTypeConfiguration<Token<TUser>> where
    TUser : OpenIdUser<TUser>
{
    private readonly TipoBd _tipoBd;
    private readonly string? _tablePrefix;
    private readonly string? _squema;

    /// <summary>
    /// Compact JSON that leaves out null entries. This keeps the serialized Properties column
    /// small.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public OpenIdEntityFrameworkCoreTokenConfiguration(TipoBd tipoBd, string? tablePrefix = null,
        string? squema = null)
    {
        _tipoBd = tipoBd;
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<Token<TUser>> builder)
    {
        if (builder == null) throw new ArgumentNullException(nameof(builder));

        builder.ToTable(_tablePrefix + "OpenIdTokens", _squema);

        builder.HasKey(token => token.Id);

        // ReferenceId is limited to 100 characters below. This unique index stops two tokens from
        // sharing one reference value.
        builder.HasIndex(token => new { token.ReferenceId })
            .IsUnique();

        builder.HasIndex(token => new { token.ApplicationId, token.Status, token.UserId, token.Type });

        builder.Property(token => token.ConcurrencyToken).HasMaxLength(256).IsConcurrencyToken();
        builder.Property(token => token.Id).HasMaxLength(256).IsRequired();

        builder.Property(token => token.ReferenceId).HasMaxLength(100);

        builder.Property(token => token.Status).HasMaxLength(50).HasConversion<string>();

        // Null maps to null in both directions. Otherwise the dictionary is written as one JSON
        // object, and on reading it is parsed back into a dictionary of JsonElement values.
        builder.Property(token => token.Properties)
            .HasConversion(
                properties => properties == null ? null : JsonSerializer.Serialize(properties, _jsonSerializerOptions),
                properties => properties == null
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(properties,
                        _jsonSerializerOptions)).IsUnlimitedString(_tipoBd);
        builder.Property(token => token.Payload).IsUnlimitedString(_tipoBd);
        builder.Property(token => token.Type).HasMaxLength(150).HasConversion<string>();

        builder.Property(token => token.CreationDate).IsDateTimeOffset(_tipoBd);
        builder.Property(token => token.ExpirationDate).IsDateTimeOffset(_tipoBd);
        builder.Property(token => token.RedemptionDate).IsDateTimeOffset(_tipoBd);

        // The user link is optional and has no collection on the user side, so a token may carry
        // no UserId.
        builder.HasOne(token => token.User)
            .WithMany()
            .HasForeignKey(token => token.UserId)
            .IsRequired(false);
        builder.HasOne(token => token.Application)
            .WithMany(application => application.Tokens)
            .HasForeignKey(token => token.ApplicationId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired();
        // The authorization is optional, but when one exists, deleting it also deletes its tokens
        // through the cascade.
        builder.HasOne(token => token.Authorization)
            .WithMany(authorization => authorization.Tokens)
            .OnDelete(DeleteBehavior.Cascade)
            .HasForeignKey(token => token.AuthorizationId)
            .IsRequired(false);
        // Every token must belong to a session. Deleting the session cascades to its tokens.
        builder.HasOne(token => token.Session)
            .WithMany(session => session.Tokens)
            .OnDelete(DeleteBehavior.Cascade)
            .HasForeignKey(token => token.SessionId)
            .IsRequired();
    }
}
