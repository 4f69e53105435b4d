/*
 * Configures the session entity by hand: the key, a composite index, a concurrency token, length
 * limits, the embedded geo location and an optional one-to-many link to tokens. The table is named
 * by the prefix plus OpenIddictSessions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using OpenIddict.EntityFrameworkCore;
using OpenIddict.EntityFrameworkCore.Models;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations;

public class OpenIdEntityFrameworkCoreSessionConfiguration<TSession, TApplication, TAuthorization, TToken, TKey>
: IEntityTypeConfiguration<TSession>
    where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
    where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
    where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
    where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
    where TKey : IEquatable<TKey>
{
    private readonly string _tablePrefix;
    private readonly string _squema;

    public OpenIdEntityFrameworkCoreSessionConfiguration(string tablePrefix = null, string squema = null)
    {
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    public void Configure(EntityTypeBuilder<TSession> builder)
    {
        if (builder is null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        builder.HasKey(token => token.Id);

        // A single index over the four columns in this order. Filters on Status, or on Status and
        // Subject, can use it as a prefix, but a filter on Subject alone cannot.
        builder.HasIndex(session => new
        {
            session.Status,
            session.Subject,
            session.ProviderName,
            session.ProviderSessionId
        });

        // EF Core adds this value to update and delete conditions, so a save throws a concurrency
        // exception if the stored value changed after the entity was read. The model's default is
        // a GUID string, 36 characters, which fits the 50 limit.
        builder.Property(token => token.ConcurrencyToken)
            .IsConcurrencyToken()
            .HasMaxLength(50);

        builder.Property(token => token.Id)
            .ValueGeneratedOnAdd();

        // GeoLocation's columns live in the sessions table itself. Only IpAddress gets a length
        // limit.
        builder.ComplexProperty(token => token.GeoLocation, b =>
        {
            b.Property(geo => geo.IpAddress)
                .HasMaxLength(50);
        });

        builder.Property(token => token.UserAgent);

        builder.Property(token => token.Status).HasMaxLength(50);
        builder.Property(token => token.Subject).HasMaxLength(400);
        builder.Property(token => token.ProviderName).HasMaxLength(50);
        builder.Property(token => token.ProviderSessionId).HasMaxLength(50);


        // Optional relationship: a token may have a null SessionId and exist without any session.
        builder.HasMany(session => session.Tokens)
            .WithOne(token => token.Session)
            .HasForeignKey(token => token.SessionId)
            .IsRequired(false);

        builder.ToTable($"{_tablePrefix}OpenIddictSessions", _squema);
    }
}
