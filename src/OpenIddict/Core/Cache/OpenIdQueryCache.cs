using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Dalrazo.OpenId.OpenIddict.Core.Cache;

/// <summary>
/// Keeps, for the lifetime of the scoped cache that owns it, the results of the lookups that the
/// OpenIddict caches don't cover. Any removal clears every kept result, since a removed entity may
/// appear in several of them.
/// </summary>
internal sealed class OpenIdQueryCache<TEntity> where TEntity : class
{
    private readonly ConcurrentDictionary<string, IReadOnlyList<TEntity>> _results = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the kept result of the lookup named by <paramref name="key"/>, or runs
    /// <paramref name="source"/> and keeps what it returned.
    /// </summary>
    public async IAsyncEnumerable<TEntity> FindAsync(string key, Func<IAsyncEnumerable<TEntity>> source,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!_results.TryGetValue(key, out var result))
        {
            var list = new List<TEntity>();
            await foreach (var entity in source().WithCancellation(cancellationToken))
            {
                list.Add(entity);
            }

            result = _results.GetOrAdd(key, list);
        }

        foreach (var entity in result)
        {
            yield return entity;
        }
    }

    public void Clear() => _results.Clear();
}
