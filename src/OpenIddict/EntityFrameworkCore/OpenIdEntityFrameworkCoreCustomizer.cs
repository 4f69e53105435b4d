/*
 * Plugs the OpenIddict entity mappings into Entity Framework Core model building. As a model
 * customizer it checks both arguments, registers the application, authorization, scope, session
 * and token types under one key type through UseOpenIddict, and then lets the relational base
 * customization run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;
using System;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore
{

    /// <summary>
    /// Each entity constraint names the other entity types with the same TKey, so all five mappings
    /// share one key type.
    /// </summary>
    public class OpenIdEntityFrameworkCoreCustomizer<TApplication, TAuthorization, TScope, TSession, TToken, TKey>
        : Microsoft.EntityFrameworkCore.Infrastructure.RelationalModelCustomizer
        where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
        where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
        where TScope : OpenIdEntityFrameworkCoreScope<TKey>
        where TSession: OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
        where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
        where TKey : IEquatable<TKey>
    {
        public OpenIdEntityFrameworkCoreCustomizer(Microsoft.EntityFrameworkCore.Infrastructure.ModelCustomizerDependencies dependencies)
            : base(dependencies)
        {
        }

        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            if (modelBuilder == null)
                throw new ArgumentNullException(nameof(modelBuilder));
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // This runs before the base call, which in EF Core invokes the context's
            // OnModelCreating. A context's own configuration is therefore applied afterwards and
            // can adjust these mappings.
            modelBuilder.UseOpenIddict<TApplication, TAuthorization, TScope, TSession, TToken, TKey>();

            base.Customize(modelBuilder, context);
        }
    }

}
