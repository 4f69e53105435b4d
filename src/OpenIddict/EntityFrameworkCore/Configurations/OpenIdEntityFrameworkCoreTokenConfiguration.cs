/*
 * Maps the extended token entity by applying OpenIddict's stock token configuration, which knows
 * only the application and authorization types. It then sets the table to the prefix plus
 * OpenIddictTokens in the given schema. The token's link to a session is set up from the session
 * side, where Tokens is mapped with SessionId as an optional foreign key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations
{
    public class OpenIdEntityFrameworkCoreTokenConfiguration<TToken, TApplication, TAuthorization, TSession, TKey>
    : IEntityTypeConfiguration<TToken>
        where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
        where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
        where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
        where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
        where TKey : IEquatable<TKey>
    {
        private readonly string _tablePrefix;
        private readonly string _squema;

        public OpenIdEntityFrameworkCoreTokenConfiguration(string tablePrefix = null, string squema = null)
        {
            _tablePrefix = tablePrefix;
            _squema = squema;
        }

        public void Configure(EntityTypeBuilder<TToken> builder)
        {
            new OpenIddictEntityFrameworkCoreTokenConfiguration<TToken, TApplication, TAuthorization, TKey>()
                .Configure(builder);

            builder.ToTable($"{_tablePrefix}OpenIddictTokens", _squema);
        }
    }
}
