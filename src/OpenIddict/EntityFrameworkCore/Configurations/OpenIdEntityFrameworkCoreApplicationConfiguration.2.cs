/*
 * Maps the extended application entity by applying OpenIddict's stock application configuration
 * first and then setting the table. The table name is the prefix followed by
 * OpenIddictApplications, so a prefix of "Auth_" gives Auth_OpenIddictApplications, and a null
 * prefix interpolates as empty text. A null schema leaves the database default.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations;

public class OpenIdEntityFrameworkCoreApplicationConfiguration<TApplication, TAuthorization, TSession, TToken, TKey> : IEntityTypeConfiguration<TApplication>
    where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
    where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
    where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
    where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
    where TKey : IEquatable<TKey>
{
    private readonly string _tablePrefix;
    private readonly string _squema;

    public OpenIdEntityFrameworkCoreApplicationConfiguration(string tablePrefix = null, string squema = null)
    {
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    public void Configure(EntityTypeBuilder<TApplication> builder)
    {
        new OpenIddictEntityFrameworkCoreApplicationConfiguration<TApplication, TAuthorization, TToken, TKey>()
            .Configure(builder);

        // Called after the stock configuration, so this ToTable call is the last to set the table
        // name on the builder.
        builder.ToTable($"{_tablePrefix}OpenIddictApplications", _squema);
    }
}
