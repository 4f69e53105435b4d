/*
 * OpenIddict scope store backed by the Identity scope table through the database broker; a scope's
 * Id serves as both its identifier and its name. All reads use AsNoTracking queries on the
 * broker's Scopes set, so the returned scopes are not tracked by the context. Creating, updating
 * and deleting throw NotSupportedException, as do setting localized names, localized descriptions,
 * properties and resources. The plain setters only change the in-memory object. The getters for
 * resources, properties and localized texts return empty collections.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Brokers.BasesDeDatos;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores;

/// <summary>
/// Provides the OpenIddict scope store over the Identity scopes, read through the database broker.
/// The scope's identifier is also its name. The Identity module owns the scopes and seeds them, so
/// this store does not create, update or delete them.
/// </summary>
public class OpenIdEntityFrameworkCoreScopeStore<TUser> : IOpenIddictScopeStore<Scope<TUser>>
    where TUser : User<TUser>
{
    public OpenIdEntityFrameworkCoreScopeStore(IBrokerBaseDeDatos<TUser> baseDeDatos)
    {
        // A null broker throws here, so every method can use the broker without checking it.
        BaseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
    }

    /// <summary>
    /// Instancia del broker base de datos.
    /// </summary>
    protected IBrokerBaseDeDatos<TUser> BaseDeDatos { get; }

    public virtual async ValueTask<long> CountAsync(CancellationToken cancellationToken)
        => await BaseDeDatos.Scopes.AsNoTracking().LongCountAsync(cancellationToken);

    /// <summary>
    /// The caller's query is applied to the untracked set, and its rows are counted in the database
    /// as a long.
    /// </summary>
    public virtual async ValueTask<long> CountAsync<TResult>(Func<IQueryable<Scope<TUser>>, IQueryable<TResult>> query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        return await query(BaseDeDatos.Scopes.AsNoTracking()).LongCountAsync(cancellationToken);
    }

    /// <summary>
    /// Scope rows are written only by the Identity module. This store refuses writes, so anything
    /// built through InstantiateAsync is never saved here.
    /// </summary>
    public virtual ValueTask CreateAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => throw new NotSupportedException("The Identity module manages the scopes.");

    public virtual ValueTask DeleteAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => throw new NotSupportedException("The Identity module manages the scopes.");

    public virtual ValueTask UpdateAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => throw new NotSupportedException("The Identity module manages the scopes.");

    public virtual async ValueTask<Scope<TUser>?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        // Matches on Id; a missing scope gives null rather than an exception.
        return await BaseDeDatos.Scopes.AsNoTracking().FirstOrDefaultAsync(scope => scope.Id == identifier, cancellationToken);
    }

    /// <summary>
    /// Since the name is the Id, a lookup by name is the lookup by identifier, with the same null
    /// or empty check.
    /// </summary>
    public virtual ValueTask<Scope<TUser>?> FindByNameAsync(string name, CancellationToken cancellationToken)
        => FindByIdAsync(name, cancellationToken);

    public virtual async IAsyncEnumerable<Scope<TUser>> FindByNamesAsync(ImmutableArray<string> names, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Copied to an array so the filter becomes a Contains over a plain array. Each matching
        // scope is yielded once even if a name repeats, and names with no scope are skipped.
        var nombres = names.ToArray();
        await foreach (var scope in BaseDeDatos.Scopes.AsNoTracking().Where(scope => nombres.Contains(scope.Id))
            .AsAsyncEnumerable().WithCancellation(cancellationToken))
        {
            yield return scope;
        }
    }

    /// <summary>
    /// Identity scopes name no resource, so no scope is found by resource.
    /// </summary>
    public virtual IAsyncEnumerable<Scope<TUser>> FindByResourceAsync(string resource, CancellationToken cancellationToken)
    {
        // The argument is still checked, so a null or empty resource throws even though the result
        // is always empty.
        ArgumentException.ThrowIfNullOrEmpty(resource);

        return AsyncEnumerable.Empty<Scope<TUser>>();
    }

    public virtual async ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<Scope<TUser>>, TState, IQueryable<TResult>> query,
        TState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Takes the first row of the caller's query, or the default of TResult when the query
        // yields none.
        return await query(BaseDeDatos.Scopes.AsNoTracking(), state).FirstOrDefaultAsync(cancellationToken);
    }

    public virtual ValueTask<string?> GetDescriptionAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => new(scope.Description);

    /// <summary>
    /// Localized descriptions are always empty; only the single Description value is stored.
    /// </summary>
    public virtual ValueTask<ImmutableDictionary<CultureInfo, string>> GetDescriptionsAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => new(ImmutableDictionary<CultureInfo, string>.Empty);

    public virtual ValueTask<string?> GetDisplayNameAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => new(scope.DisplayName);

    public virtual ValueTask<ImmutableDictionary<CultureInfo, string>> GetDisplayNamesAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => new(ImmutableDictionary<CultureInfo, string>.Empty);

    public virtual ValueTask<string?> GetIdAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => new(scope.Id);

    /// <summary>
    /// The name is read from Id, matching FindByNameAsync.
    /// </summary>
    public virtual ValueTask<string?> GetNameAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => new(scope.Id);

    public virtual ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => new(ImmutableDictionary<string, JsonElement>.Empty);

    public virtual ValueTask<ImmutableArray<string>> GetResourcesAsync(Scope<TUser> scope, CancellationToken cancellationToken)
        => new(ImmutableArray<string>.Empty);

    /// <summary>
    /// Needs a public parameterless constructor on the scope type. The new object is not added to
    /// the context.
    /// </summary>
    public virtual ValueTask<Scope<TUser>> InstantiateAsync(CancellationToken cancellationToken)
        => new(Activator.CreateInstance<Scope<TUser>>());

    public virtual async IAsyncEnumerable<Scope<TUser>> ListAsync(int? count, int? offset, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Ordered by Id before paging so pages are stable: offset 10 with count 5 gives the 11th
        // to 15th scopes by Id.
        var query = BaseDeDatos.Scopes.AsNoTracking().OrderBy(scope => scope.Id).AsQueryable();

        if (offset.HasValue)
        {
            query = query.Skip(offset.Value);
        }

        if (count.HasValue)
        {
            query = query.Take(count.Value);
        }

        await foreach (var scope in query.AsAsyncEnumerable().WithCancellation(cancellationToken))
        {
            yield return scope;
        }
    }

    public virtual IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<Scope<TUser>>, TState, IQueryable<TResult>> query,
        TState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Returns the query itself, so nothing runs until the caller enumerates it.
        return query(BaseDeDatos.Scopes.AsNoTracking(), state).AsAsyncEnumerable();
    }

    public virtual ValueTask SetDescriptionAsync(Scope<TUser> scope, string? description, CancellationToken cancellationToken)
    {
        // Changes only the object. Since CreateAsync and UpdateAsync refuse, nothing here writes
        // the change back.
        scope.Description = description;
        return default;
    }

    /// <summary>
    /// Identity scopes keep a single description, so a localized set cannot be stored.
    /// </summary>
    public virtual ValueTask SetDescriptionsAsync(Scope<TUser> scope, ImmutableDictionary<CultureInfo, string> descriptions, CancellationToken cancellationToken)
        => throw new NotSupportedException("Identity scopes have no localized descriptions.");

    public virtual ValueTask SetDisplayNameAsync(Scope<TUser> scope, string? name, CancellationToken cancellationToken)
    {
        scope.DisplayName = name;
        return default;
    }

    public virtual ValueTask SetDisplayNamesAsync(Scope<TUser> scope, ImmutableDictionary<CultureInfo, string> names, CancellationToken cancellationToken)
        => throw new NotSupportedException("Identity scopes have no localized names.");

    public virtual ValueTask SetNameAsync(Scope<TUser> scope, string? name, CancellationToken cancellationToken)
    {
        // Sets Id, because the name is the identifier.
        scope.Id = name!;
        return default;
    }

    public virtual ValueTask SetPropertiesAsync(Scope<TUser> scope, ImmutableDictionary<string, JsonElement> properties, CancellationToken cancellationToken)
        => throw new NotSupportedException("Identity scopes have no properties.");

    public virtual ValueTask SetResourcesAsync(Scope<TUser> scope, ImmutableArray<string> resources, CancellationToken cancellationToken)
        => throw new NotSupportedException("Identity scopes have no resources.");
}
