/*
 * Obtains the session store for an entity type; unlike its siblings, it extends no OpenIddict
 * resolver interface.
 */
using Dalrazo.OpenId.Abstractions.Stores;

namespace Dalrazo.OpenId.Abstractions.Resolvers;

public interface IOpenIdSessionStoreResolver
{
    IOpenIdSessionStore<TSession> Get<TSession>() where TSession : class;
}
