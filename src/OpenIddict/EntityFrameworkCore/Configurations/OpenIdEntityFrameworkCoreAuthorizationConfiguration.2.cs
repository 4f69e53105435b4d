/*
 * Maps the extended authorization entity through OpenIddict's stock authorization configuration,
 * which receives only the application and token types. It then places the entity in the table
 * named by the prefix plus OpenIddictAuthorizations under the given schema. The Session navigation
 * and SessionId added by the extended model get no explicit mapping in this class.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations;

public class OpenIdEntityFrameworkCoreAuthorizationConfiguration<TAuthorization, TApplication, TSession, TToken, TKey>
    : IEntityTypeConfiguration<TAuthorization>
    where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
    where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
    where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
    where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
    where TKey : IEquatable<TKey>
{
    private readonly string _tablePrefix;
    private readonly string _squema;

    public OpenIdEntityFrameworkCoreAuthorizationConfiguration(string tablePrefix = null, string squema = null)
    {
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    public void Configure(EntityTypeBuilder<TAuthorization> builder)
    {
        new OpenIddictEntityFrameworkCoreAuthorizationConfiguration<TAuthorization, TApplication, TToken, TKey>()
            .Configure(builder);

        // With a null prefix and schema "auth", this gives auth.OpenIddictAuthorizations.
        builder.ToTable($"{_tablePrefix}OpenIddictAuthorizations", _squema);
    }
}
