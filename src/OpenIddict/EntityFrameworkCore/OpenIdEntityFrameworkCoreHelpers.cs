using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Configurations;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;
using Dalrazo.OpenId.Modelos.Dominio;
using static Dalrazo.Configuraciones.ConfiguracionesContextoBd;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore
{

    /// <summary>
    /// Provides various extensions methods used to register OpenIddict entities in Entity Framework Core.
    /// </summary>
    public static class OpenIdEntityFrameworkCoreHelpers
    {

        /// <summary>
        /// Registers the entity sets that are necessary for OpenIddict.
        /// </summary>
        /// <param name="builder">The <see cref="DbContextOptionsBuilder"/> to configure.</param>
        /// <returns>The <see cref="DbContextOptionsBuilder"/> instance.</returns>
        public static DbContextOptionsBuilder UseOpenIddict(this DbContextOptionsBuilder builder)
            => builder.UseOpenIddict<OpenIdEntityFrameworkCoreApplication, OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreScope, OpenIdEntityFrameworkCoreSession, OpenIdEntityFrameworkCoreToken, string>();

        /// <summary>
        /// Registers the entity sets that are necessary for OpenIddict.
        /// </summary>
        /// <typeparam name="TApplication">The type of the entity used to represent the applications.</typeparam>
        /// <typeparam name="TAuthorization">The type of the entity used to represent the authorizations.</typeparam>
        /// <typeparam name="TScope">The type of the entity used to represent the authorization scopes.</typeparam>
        /// <typeparam name="TSession">The type of the entity used to represent the sessions.</typeparam>
        /// <typeparam name="TToken">The type of the entity used to represent the tokens.</typeparam>
        /// <typeparam name="TKey">The type of the entity primary keys.</typeparam>
        /// <param name="builder">The <see cref="DbContextOptionsBuilder"/> to configure.</param>
        /// <returns>The <see cref="DbContextOptionsBuilder"/> instance.</returns>
        public static DbContextOptionsBuilder UseOpenIddict<TApplication, TAuthorization, TScope, TSession, TToken, TKey>(this DbContextOptionsBuilder builder)
            where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
            where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
            where TScope : OpenIdEntityFrameworkCoreScope<TKey>
            where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
            where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
            where TKey : IEquatable<TKey>
        {
            // Fails fast on null rather than letting the extension call throw from inside
            // ReplaceService.
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // Replaces the context's IModelCustomizer, so the entity sets are added to every model
            // built for this context without any change to OnModelCreating. A later ReplaceService
            // for IModelCustomizer would displace it.
            return builder.ReplaceService<IModelCustomizer, OpenIdEntityFrameworkCoreCustomizer<TApplication, TAuthorization, TScope, TSession, TToken, TKey>>();
        }

        /// <summary>
        /// Registers the entity sets that are necessary for OpenIddict.
        /// </summary>
        /// <param name="builder">The <see cref="ModelBuilder"/> to register the entities in.</param>
        /// <returns>The <see cref="ModelBuilder"/> that can be used to further configure the model.</returns>
        public static ModelBuilder UseOpenIddict(
            this ModelBuilder builder, string? tablePrefix = null, string? squema = null)
            => builder.UseOpenIddict<OpenIdEntityFrameworkCoreApplication, OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreScope, OpenIdEntityFrameworkCoreSession, OpenIdEntityFrameworkCoreToken, string>(tablePrefix, squema);

        /// <summary>
        /// Registers the entity sets that are necessary for OpenIddict.
        /// </summary>
        /// <typeparam name="TApplication">The type of the entity used to represent the applications.</typeparam>
        /// <typeparam name="TAuthorization">The type of the entity used to represent the authorizations.</typeparam>
        /// <typeparam name="TScope">The type of the entity used to represent the authorization scopes.</typeparam>
        /// <typeparam name="TSession">The type for the entity used to represent the sessions.</typeparam>
        /// <typeparam name="TToken">The type of the entity used to represent the tokens.</typeparam>
        /// <typeparam name="TKey">The type of the entity primary keys.</typeparam>
        /// <param name="builder">The <see cref="ModelBuilder"/> to register the entities in.</param>
        /// <returns>The <see cref="ModelBuilder"/> that can be used to further configure the model.</returns>
        public static ModelBuilder UseOpenIddict<TApplication, TAuthorization, TScope, TSession, TToken, TKey>(
            this ModelBuilder builder, string? tablePrefix = null, string? squema = null)
            where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
            where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
            where TScope : OpenIdEntityFrameworkCoreScope<TKey>
            where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
            where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
            where TKey : IEquatable<TKey>
        {
            // Fails fast on null before any entity configuration is applied.
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // Each entity gets the same table prefix and schema, so all five tables stay together.
            // A null prefix or schema is passed through to every configuration unchanged.
            return builder.ApplyConfiguration(new OpenIdEntityFrameworkCoreApplicationConfiguration<TApplication, TAuthorization, TSession, TToken, TKey>(tablePrefix, squema))
                .ApplyConfiguration(new OpenIdEntityFrameworkCoreAuthorizationConfiguration<TAuthorization, TApplication, TSession, TToken, TKey>(tablePrefix, squema))
                .ApplyConfiguration(new OpenIdEntityFrameworkCoreScopeConfiguration<TScope, TKey>(tablePrefix, squema))
                .ApplyConfiguration(new OpenIdEntityFrameworkCoreSessionConfiguration<TSession, TApplication, TAuthorization, TToken, TKey>(tablePrefix, squema))
                .ApplyConfiguration(new OpenIdEntityFrameworkCoreTokenConfiguration<TToken, TApplication, TAuthorization, TSession, TKey>(tablePrefix, squema));
        }

        /// <summary>
        /// Registers the <typeparamref name="TUser"/> entities of the OpenId model: applications,
        /// authorizations, authorization scopes, sessions and tokens.
        /// </summary>
        /// <param name="builder">The <see cref="ModelBuilder"/> to register the entities in.</param>
        /// <param name="tipoBd">The database engine, which picks the column types.</param>
        /// <returns>The <see cref="ModelBuilder"/> that can be used to further configure the model.</returns>
        public static ModelBuilder UseOpenId<TUser>(
            this ModelBuilder builder, OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null)
            where TUser : OpenIdUser<TUser>
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            return builder.ApplyConfiguration(new OpenIdEntityFrameworkCoreApplicationConfiguration<TUser>(tipoBd, tablePrefix, squema))
                .ApplyConfiguration(new OpenIdEntityFrameworkCoreAuthorizationConfiguration<TUser>(tipoBd, tablePrefix, squema))
                .ApplyConfiguration(new OpenIdEntityFrameworkCoreAuthorizationScopeConfiguration<TUser>(tipoBd, tablePrefix, squema))
                .ApplyConfiguration(new OpenIdEntityFrameworkCoreSessionConfiguration<TUser>(tipoBd, tablePrefix, squema))
                .ApplyConfiguration(new OpenIdEntityFrameworkCoreTokenConfiguration<TUser>(tipoBd, tablePrefix, squema));
        }
    }
}
