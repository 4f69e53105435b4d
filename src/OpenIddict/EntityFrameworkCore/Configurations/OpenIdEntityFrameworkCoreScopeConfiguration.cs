/*
 * Maps the scope entity with OpenIddict's stock scope configuration, then sets its table to the
 * prefix plus OpenIddictScopes in the given schema. Scopes have no session link, so only the key
 * type is generic.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations;

public class OpenIdEntityFrameworkCoreScopeConfiguration<TScope, TKey> : IEntityTypeConfiguration<TScope>
    where TScope : OpenIdEntityFrameworkCoreScope<TKey>
    where TKey : IEquatable<TKey>
{
    private readonly string _tablePrefix;
    private readonly string _squema;

    /// <summary>
    /// Both arguments are optional. With neither, the table is plain OpenIddictScopes in the
    /// default schema.
    /// </summary>
    public OpenIdEntityFrameworkCoreScopeConfiguration(string tablePrefix = null, string squema = null)
    {
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    public void Configure(EntityTypeBuilder<TScope> builder)
    {
        new OpenIddictEntityFrameworkCoreScopeConfiguration<TScope, TKey>()
            .Configure(builder);

        builder.ToTable($"{_tablePrefix}OpenIddictScopes", _squema);
    }
}
