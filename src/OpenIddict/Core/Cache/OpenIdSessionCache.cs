/*
 * Session cache with no inner OpenIddict cache. A dictionary keeps sessions by identifier, and an
 * OpenIdQueryCache keeps the lists from the filtered and by-subject lookups; both are filled from
 * the store on a miss. Adding a session stores it under its identifier, and removing one drops
 * that entry. Both operations clear every kept list, since the session may belong to any of them.
 */
using System.Collections.Concurrent;
using Dalrazo.OpenId.OpenIddict.Abstractions.Cache;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;

namespace Dalrazo.OpenId.OpenIddict.Core.Cache;

/// <summary>
/// Session cache, kept for the lifetime of the scope: sessions by identifier, and the results of
/// the lookups by subject and by filters.
/// </summary>
public class OpenIdSessionCache<TSession> : IOpenIdSessionCache<TSession> where TSession : class
{
    private readonly IOpenIdSessionStore<TSession> _store;
    private readonly ConcurrentDictionary<string, TSession> _sessions = new(StringComparer.Ordinal);
    private readonly OpenIdQueryCache<TSession> _queries = new();

    public OpenIdSessionCache(IOpenIdSessionStore<TSession> store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async ValueTask AddAsync(TSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The identifier comes from the store. A session without one is not kept by identifier,
        // but the kept lists are still cleared.
        var identifier = await _store.GetIdAsync(session, cancellationToken);
        if (!string.IsNullOrEmpty(identifier))
        {
            _sessions[identifier] = session;
        }

        // A new or changed session may belong to any kept lookup result.
        _queries.Clear();
    }

    /// <summary>
    /// The key joins "find" and the four filters with newlines, and a null filter joins as empty
    /// text. So a null subject and an empty subject share a key: with only status set, both give
    /// the same five-part key.
    /// </summary>
    public IAsyncEnumerable<TSession> FindAsync(string? subject, string? status, string? providerName,
        string? providerSessionId, CancellationToken cancellationToken)
        => _queries.FindAsync(string.Join('\n', "find", subject, status, providerName, providerSessionId),
            () => _store.FindAsync(subject, status, providerName, providerSessionId, cancellationToken), cancellationToken);

    public async ValueTask<TSession?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        if (_sessions.TryGetValue(identifier, out var session))
        {
            return session;
        }

        // Only sessions that are found are kept, so an unknown identifier reaches the store on
        // every call.
        session = await _store.FindByIdAsync(identifier, cancellationToken);
        if (session is not null)
        {
            _sessions[identifier] = session;
        }

        return session;
    }

    public IAsyncEnumerable<TSession?> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(subject);

        // The null-forgiving operator only matches the nullable element type of the interface. The
        // items are the ones the store query yielded.
        return _queries.FindAsync("subject:" + subject, () => _store.FindBySubjectAsync(subject, cancellationToken), cancellationToken)!;
    }

    public async ValueTask RemoveAsync(TSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        var identifier = await _store.GetIdAsync(session, cancellationToken);
        if (!string.IsNullOrEmpty(identifier))
        {
            _sessions.TryRemove(identifier, out _);
        }

        _queries.Clear();
    }
}
