using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Dalrazo.OpenId.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.EntityFrameworkCore
{
    /// <summary>
    /// Exposes methods allowing to register the OpenIddict entities in Entity Framework Core
    /// using a custom primary key type and custom primary/foreign keys types.
    /// </summary>
    /// <typeparam name="TApplication"> The type of the entity used to represent the applications. </typeparam>
    /// <typeparam name="TAuthorization">The type of the entity used to represent the authorizations. </typeparam>
    /// <typeparam name="TScope">The type of the entity used to represent the scopes. </typeparam>
    /// <typeparam name="TSession">The type of the entity used to represent the sessions. </typeparam>
    /// <typeparam name="TToken"> The type of the entity used to represent the tokens. </typeparam>
    /// <typeparam name="TKey"> The type of the entity primary key. </typeparam>
    public class OpenIdEntityFrameworkCoreCustomizer<TApplication, TAuthorization, TScope, TSession, TToken, TKey>(ModelCustomizerDependencies dependencies)

        : RelationalModelCustomizer(dependencies) 
        where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken> 
        where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken> 
        where TScope : OpenIdEntityFrameworkCoreScope<TKey>
        where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken> 
        where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession> 
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Configures the entities and their properties.
        /// </summary>
        /// <param name="modelBuilder">The <see cref="ModelBuilder"/>.</param>
        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            // Both arguments are checked before any configuration runs, so a null never reaches
            // the OpenIddict registration or the base customizer.
            if (modelBuilder is null)
            {
                throw new ArgumentNullException(nameof(modelBuilder));
            }

            if (context is null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // The OpenIddict entities are registered before the base customizer runs. The base
            // then applies the context's own OnModelCreating, so settings made there can override
            // the mappings registered here.
            modelBuilder.UseOpenIddict<TApplication, TAuthorization, TScope, TSession, TToken, TKey>();
            base.Customize(modelBuilder, context);
        }
    }
}
