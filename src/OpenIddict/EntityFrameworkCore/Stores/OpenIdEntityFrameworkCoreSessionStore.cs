/*
 * Stores OpenIddict sessions through the database broker and announces session lifecycle changes
 * on the internal event broker. Session reads use AsNoTracking, so returned entities are detached
 * and every write goes back through the broker's Insert, Update or Delete methods. The Get and Set
 * methods work on an entity already in hand, and only SetApplicationIdAsync queries the database.
 * CreateAsync, UpdateAsync, DeleteAsync and the revoke methods publish EventoSessionCreated or
 * EventoSessionClosed from the status before and after a change, always after the database call
 * has returned. Deletes that span sessions, authorizations and tokens run inside
 * UnidadDeTrabajo.EjecutaAsync.
 */
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using Dalrazo.Bd.Servicios;
using Dalrazo.Eventos;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Eventos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.Extensions;
using Dalrazo.Utilidades;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores;

/// <summary>
/// Provides methods allowing to manage the Sessions stored in a Entity Framework Core database.
/// </summary>
public class OpenIdEntityFrameworkCoreSessionStore<TUser> : IOpenIdSessionStore<Session<TUser>>
    where TUser : Identity.Modelos.Dominio.User<TUser>
{
    /// <summary>
    /// Publishes the session created and closed events; each publish here comes after the matching
    /// database call, so a write that throws announces nothing.
    /// </summary>
    private readonly IBrokerEventosInternos _brokerEventos;
    /// <summary>
    /// Instancia del broker base de datos.
    /// </summary>
    protected IBrokerBaseDeDatos<TUser> BaseDeDatos { get; }
    /// <summary>
    /// Instancia de ejecutador de unidad de trabajo.
    /// </summary>
    public IUnidadDeTrabajo UnidadDeTrabajo { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="OpenIdEntityFrameworkCoreSessionStore{TUser}"/> class.
    /// </summary>
    public OpenIdEntityFrameworkCoreSessionStore(IBrokerBaseDeDatos<TUser> baseDeDatos, IUnidadDeTrabajo unidadDeTrabajo, IBrokerEventosInternos brokerEventos)
    {
        // Only the database broker is rejected when null; the unit of work and the event broker
        // are stored as passed.
        BaseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
        UnidadDeTrabajo = unidadDeTrabajo;
        _brokerEventos = brokerEventos;
    }

    /// <inheritdoc/>
    public virtual async ValueTask<long> CountAsync(CancellationToken cancellationToken)
    {
        // Counts every session row, whatever its status or expiry.
        return await BaseDeDatos.Sessions.AsNoTracking().LongCountAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public virtual async ValueTask<long> CountAsync<TResult>(Func<IQueryable<Session<TUser>>, IQueryable<TResult>> query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        // The caller's query is composed onto the untracked set and counted by the database, so it
        // has to stay translatable by EF Core.
        return await query(BaseDeDatos.Sessions.AsNoTracking()).LongCountAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public virtual async ValueTask CreateAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The insert goes first; if it throws, no event is published.
        await BaseDeDatos.InsertSessionAsync(session, cancellationToken);

        // Only sessions created already Valid are announced here; a session created in another
        // status is announced later by UpdateAsync when it moves to Valid.
        if (session.Status == Status.Valid)
        {
            // The event gets a new GeoLocation copied field by field, so session.GeoLocation must
            // be non-null or a NullReferenceException is thrown after the row was already
            // inserted.
            var evento = new EventoSessionCreated
            {
                Id = session.Id,
                ApplicationId = session.ApplicationId,
                UserId = session.UserId,
                ProviderName = session.ProviderName,
                GeoLocation = new GeoLocation
                {
                    Country = session.GeoLocation.Country,
                    City = session.GeoLocation.City,
                    Latitude = session.GeoLocation.Latitude,
                    Longitude = session.GeoLocation.Longitude,
                    IpAddress = session.GeoLocation.IpAddress,
                    Region = session.GeoLocation.Region,
                    ZipCode = session.GeoLocation.ZipCode,
                },
                UserAgent = session.UserAgent,
                CreationDate = session.CreationDate,
            };

            // An exception from the publish reaches the caller with the session row already
            // stored.
            await _brokerEventos.PublishAsync(evento);
        }
    }

    /// <inheritdoc/>
    public virtual async ValueTask DeleteAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // All reads and deletes for the session share one unit of work, and the closed event below
        // is only published once it completes.
        await UnidadDeTrabajo.EjecutaAsync(async () =>
        {
            // Loads the authorizations pointing at this session with their tokens, so each
            // authorization's tokens can be removed before the authorization itself.
            var authorizations = await BaseDeDatos.Authorizations.Include(authorization => authorization.Tokens).Where(authorization => authorization.SessionId.Equals(session.Id)).ToListAsync(cancellationToken);

            // Delete the authorizations attached to the session, along with their tokens.
            foreach (Authorization<TUser> authorization in authorizations)
            {
                foreach (Token<TUser> token in authorization.Tokens)
                {
                    await BaseDeDatos.DeleteTokenAsync(token, cancellationToken);
                }

                await BaseDeDatos.DeleteAuthorizationAsync(authorization, cancellationToken);
            }

            // Tokens bound to the session directly, with no authorization, are not reached by the
            // loop above and are collected here; the session row is removed last, after every row
            // that points at it.
            var tokens = await BaseDeDatos.Tokens.Where(token => token.Authorization == null && token.SessionId.Equals(session.Id)).ToListAsync(cancellationToken);
            foreach (Token<TUser> token in tokens)
            {
                await BaseDeDatos.DeleteTokenAsync(token, cancellationToken);
            }

            await BaseDeDatos.DeleteSessionAsync(session, cancellationToken);
        });

        // A session in Revoked, Redeemed or Rejected is treated as already closed; any other
        // status, Valid and Inactive included, gets a closed event when its row is deleted.
        if (session.Status != Status.Revoked && session.Status != Status.Redeemed && session.Status != Status.Rejected)
        {
            var evento = new EventoSessionClosed
            {
                Id = session.Id,
                ApplicationId = session.ApplicationId,
                UserId = session.UserId,
                ProviderName = session.ProviderName,
                GeoLocation = new GeoLocation
                {
                    Country = session.GeoLocation.Country,
                    City = session.GeoLocation.City,
                    Latitude = session.GeoLocation.Latitude,
                    Longitude = session.GeoLocation.Longitude,
                    IpAddress = session.GeoLocation.IpAddress,
                    Region = session.GeoLocation.Region,
                    ZipCode = session.GeoLocation.ZipCode,
                },
                UserAgent = session.UserAgent,
                CreationDate = session.CreationDate,
            };

            // Publishing happens after the unit of work, so an exception here leaves the session
            // already deleted.
            await _brokerEventos.PublishAsync(evento);
        }
    }

    /// <inheritdoc/>
    public virtual async IAsyncEnumerable<Session<TUser>> FindAsync(string? subject, string? status, string? providerName, string? providerSessionId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Iterator method: nothing below, filters included, runs until the caller starts
        // enumerating. Each filter is added only when its argument is non-empty, so all four null
        // or empty streams every session.
        var query = BaseDeDatos.Sessions.AsNoTracking();

        if (!string.IsNullOrEmpty(subject))
        {
            query = query.Where(session => session.UserId == subject);
        }

        if (!string.IsNullOrEmpty(status))
        {
            // A status string that does not map to Status cannot match any row, so the sequence
            // ends empty instead of the filter being ignored.
            if (!status.IntentaMapearEnum(out Status statusMapeado))
            {
                yield break;
            }

            query = query.Where(session => session.Status == statusMapeado);
        }

        if (!string.IsNullOrEmpty(providerName))
        {
            query = query.Where(session => session.ProviderName == providerName);
        }

        if (!string.IsNullOrEmpty(providerSessionId))
        {
            query = query.Where(session => session.ProviderSessionId == providerSessionId);
        }

        // Rows are streamed one at a time rather than buffered, so the database read stays open
        // while the caller handles each session.
        await foreach (var session in query.AsAsyncEnumerable())
        {
            yield return session;
        }
    }

    /// <inheritdoc/>
    public virtual async ValueTask<Session<TUser>?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
    {
        // Null or empty identifiers throw; null is returned only when no row has this Id.
        if (string.IsNullOrEmpty(identifier))
        {
            throw new ArgumentException(Resources.ID0195, nameof(identifier));
        }

        string key = identifier;

        // The entity comes back untracked, so changes to it must be saved through UpdateAsync.
        return await BaseDeDatos.Sessions.AsNoTracking()
                .Where(session => session.Id.Equals(key))
                .FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public virtual IAsyncEnumerable<Session<TUser>> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
    {
        // The check sits in this non-iterator method so a bad subject throws at the call, not on
        // first enumeration; the local iterator holds the deferred query.
        if (string.IsNullOrEmpty(subject))
        {
            throw new ArgumentException(Resources.ID0198, nameof(subject));
        }

        return ExecuteAsync(cancellationToken);

        async IAsyncEnumerable<Session<TUser>> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var session in BaseDeDatos.Sessions.AsNoTracking()
                               .Where(session => session.UserId == subject)
                               .AsAsyncEnumerable())
            {
                yield return session;
            }
        }
    }

    /// <inheritdoc/>
    public virtual async ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<Session<TUser>>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Returns the first row of the composed query, or the default of TResult when it is empty;
        // any ordering comes from the caller's query.
        return await query(BaseDeDatos.Sessions.AsNoTracking(), state).FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public virtual ValueTask<DateTimeOffset?> GetCreationDateAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Note: creation dates are truncated to 7 fraction digits by SQL Server (that uses a 100ns precision),
        // which means the returned value may be less accurate than the value originally stored in the database.
        //
        // In theory, the value could be manually patched after the query to ensure
        // the increased accuracy is never lost, but is it really worth doing?
        return new ValueTask<DateTimeOffset?>(session.CreationDate);
    }

    /// <inheritdoc/>
    public virtual ValueTask<DateTimeOffset?> GetExpirationDateAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Note: expiration dates are truncated to 7 fraction digits by SQL Server (that uses a 100ns precision),
        // which means the returned value may be less accurate than the value originally stored in the database.
        //
        // In theory, the value could be manually patched after the query to ensure
        // the increased accuracy is never lost, but is it really worth doing?
        return new ValueTask<DateTimeOffset?>(session.ExpirationDate);
    }

    /// <inheritdoc/>
    public virtual ValueTask<string?> GetIdAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Getters like this one read only the entity passed in and return a completed ValueTask;
        // nothing is queried.
        return new ValueTask<string?>(session.Id);
    }

    /// <inheritdoc/>
    public virtual ValueTask<GeoLocation> GetGeoLocationAsync(Session<TUser> session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        return new ValueTask<GeoLocation>(session.GeoLocation);
    }

    /// <inheritdoc/>
    public virtual ValueTask<string?> GetUserAgentAsync(Session<TUser> session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        return new ValueTask<string?>(session.UserAgent);
    }
    /// <inheritdoc/>
    public virtual ValueTask<DateTimeOffset?> GetRedemptionDateAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Note: redemption dates are truncated to 7 fraction digits by SQL Server (that uses a 100ns precision),
        // which means the returned value may be less accurate than the value originally stored in the database.
        //
        // In theory, the value could be manually patched after the query to ensure
        // the increased accuracy is never lost, but is it really worth doing?
        return new ValueTask<DateTimeOffset?>(session.RedemptionDate);
    }

    /// <summary>
    /// LastActivity is returned as a nullable value even though SetLastActivityAsync refuses null
    /// for it.
    /// </summary>
    public virtual ValueTask<DateTimeOffset?> GetLastActivityAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Note: creation dates are truncated to 7 fraction digits by SQL Server (that uses a 100ns precision),
        // which means the returned value may be less accurate than the value originally stored in the database.
        //
        // In theory, the value could be manually patched after the query to ensure
        // the increased accuracy is never lost, but is it really worth doing?
        return new ValueTask<DateTimeOffset?>(session.LastActivity);
    }

    /// <inheritdoc/>
    public virtual ValueTask<string?> GetStatusAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Converts Status to a string through ValorEnum; SetStatusAsync turns such strings back
        // with MapeaEnum.
        return new ValueTask<string?>(session.Status.ValorEnum());
    }

    /// <inheritdoc/>
    public virtual ValueTask<string?> GetSubjectAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        return new ValueTask<string?>(session.UserId);
    }

    /// <inheritdoc/>
    public virtual ValueTask<string?> GetApplicationIdAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        return new ValueTask<string?>(session.ApplicationId);
    }

    /// <inheritdoc/>
    public virtual ValueTask<string?> GetProviderNameAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        return new ValueTask<string?>(session.ProviderName);
    }

    /// <inheritdoc/>
    public virtual ValueTask<string?> GetProviderSessionIdAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        return new ValueTask<string?>(session.ProviderSessionId);
    }

    /// <inheritdoc/>
    public virtual ValueTask<Session<TUser>> InstantiateAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Needs an accessible parameterless constructor on Session<TUser>.
            return new ValueTask<Session<TUser>>(Activator.CreateInstance<Session<TUser>>());
        }
        catch (MemberAccessException exception)
        {
            // MemberAccessException also covers a missing constructor and an abstract type; it is
            // returned as a faulted ValueTask wrapping InvalidOperationException, so the error
            // surfaces when the result is awaited, not at the call.
            return new ValueTask<Session<TUser>>(Task.FromException<Session<TUser>>(new InvalidOperationException(Resources.ID0248, exception)));
        }
    }

    /// <inheritdoc/>
    public virtual async IAsyncEnumerable<Session<TUser>> ListAsync(int? count, int? offset, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Ordering by Id gives Skip and Take a stable sequence; for example offset 20 and count 10
        // yield the 21st to 30th sessions by Id, and both null stream all sessions.
        IQueryable<Session<TUser>> query = BaseDeDatos.Sessions.AsNoTracking().OrderBy(session => session.Id);

        if (offset.HasValue)
        {
            // Skip comes before Take, so count limits the page after the offset has been applied.
            query = query.Skip(offset.Value);
        }

        if (count.HasValue)
        {
            query = query.Take(count.Value);
        }

        await foreach (var session in query.AsAsyncEnumerable())
        {
            yield return session;
        }
    }

    /// <inheritdoc/>
    public virtual IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<Session<TUser>>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        // As in FindBySubjectAsync, the null check runs at the call and the query runs only when
        // the returned sequence is enumerated.
        return ExecuteAsync(cancellationToken);

        async IAsyncEnumerable<TResult> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var result in query(BaseDeDatos.Sessions.AsNoTracking(), state).AsAsyncEnumerable())
            {
                yield return result;
            }
        }
    }

    /// <inheritdoc/>
    public virtual async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        // Caps both the sessions per batch and the number of batches, so one call removes at most
        // 1,000 × 1,000 = 1,000,000 sessions.
        const int BulkDeleteThreshold = 1_000;

        // Failures are gathered across all batches and thrown together at the end, so one failing
        // row does not stop the rest from being pruned.
        List<Exception>? exceptions = null;

        long result = 0;

        for (var index = 0; index < BulkDeleteThreshold; index++)
        {
            // Cancellation is checked between batches as well as passed into the queries and
            // deletes.
            cancellationToken.ThrowIfCancellationRequested();

            // Each batch runs in its own unit of work and selects up to 1,000 sessions created
            // before the threshold that are in a status other than Inactive and Valid, past their
            // expiration, or without tokens. For example, a Valid session created before the
            // threshold, expiring after it and holding two tokens is kept, while the same session
            // with no tokens is removed; a null ExpirationDate never meets the expiry test.
            var count = await UnidadDeTrabajo.EjecutaAsync(async () =>
            {
                // Note: materializing the expired sessions is required as ExecuteDeleteAsync() doesn't support include joins.
                // See https://github.com/dotnet/efcore/issues/30291 for more information.
                var sessions = await BaseDeDatos.Sessions.AsNoTracking()
                    .Include(session => session.Tokens)
                    .Include(session => session.Authorizations)
                    .Where(session => session.CreationDate < threshold)
                    .Where(session => (session.Status != Status.Inactive && session.Status != Status.Valid) ||
                                      session.ExpirationDate < threshold ||
                                      !session.Tokens.Any())
                    .OrderBy(session => session.Id)
                    .Take(BulkDeleteThreshold)
                    .ToListAsync(cancellationToken);

                // Tokens and authorizations are removed before their session, and each delete has
                // its own try so one failure does not skip the remaining rows of that session.
                foreach (Session<TUser> session in sessions)
                {
                    foreach (Token<TUser> token in session.Tokens)
                    {
                        try
                        {
                            await BaseDeDatos.DeleteTokenAsync(token, cancellationToken);
                        }
                        catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
                        {
                            // Non-fatal errors are recorded and the loop goes on; exceptions
                            // OpenIdHelpers.IsFatal reports as fatal leave the method at once.
                            exceptions ??= [];
                            exceptions.Add(exception);
                        }
                    }

                    foreach (Authorization<TUser> authorization in session.Authorizations)
                    {
                        try
                        {
                            await BaseDeDatos.DeleteAuthorizationAsync(authorization, cancellationToken);
                        }
                        catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
                        {
                            exceptions ??= [];
                            exceptions.Add(exception);
                        }
                    }

                    try
                    {
                        await BaseDeDatos.DeleteSessionAsync(session, cancellationToken);
                    }
                    catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
                    {
                        exceptions ??= [];
                        exceptions.Add(exception);
                    }
                }

                // The batch count includes every selected session, even one whose delete threw.
                return sessions.Count;
            });

            // An empty batch means nothing else matches, so no further units of work are started.
            if (count is 0)
            {
                break;
            }

            result += count;
        }

        // When any delete failed, the total is not returned; the collected exceptions are thrown
        // instead.
        if (exceptions is not null)
        {
            throw new AggregateException(Resources.ID0249, exceptions);
        }

        return result;
    }

    /// <inheritdoc/>
    public virtual async ValueTask<long> RevokeAsync(string? subject, string? status, string? providerName, string? providerSessionId, CancellationToken cancellationToken)
    {
        // Builds the same filters as FindAsync; with every argument null or empty, all sessions
        // are revoked.
        var query = BaseDeDatos.Sessions.AsNoTracking();

        if (!string.IsNullOrEmpty(subject))
        {
            query = query.Where(session => session.UserId == subject);
        }

        if (!string.IsNullOrEmpty(status))
        {
            if (!status.IntentaMapearEnum(out Status statusMapeado))
            {
                // An unmappable status becomes an always-false filter, so no session is revoked
                // and the method returns 0.
                query = query.Where(session => false);
            }
            else
            {
                query = query.Where(session => session.Status == statusMapeado);
            }
        }

        if (!string.IsNullOrEmpty(providerName))
        {
            query = query.Where(session => session.ProviderName == providerName);
        }

        if (!string.IsNullOrEmpty(providerSessionId))
        {
            query = query.Where(session => session.ProviderSessionId == providerSessionId);
        }

        List<Exception>? exceptions = null;

        long result = 0;

        // All matching sessions are loaded untracked first, then each is updated on its own
        // through UpdateAsync.
        var sessions = await query.ToListAsync(cancellationToken);

        foreach (Session<TUser> session in sessions)
        {
            // Kept because UpdateAsync compares against the stored row, and this earlier status
            // decides the extra event below.
            var previousStatus = session.Status;
            // Set before UpdateAsync so Revoked is both written and compared there.
            session.Status = Status.Revoked;

            try
            {
                // Tracing the cases: a Valid session gets its closed event from UpdateAsync, an
                // Inactive one from the publish below, and an already Revoked one gets none but is
                // still counted.
                await UpdateAsync(session, cancellationToken);
                var evento = new EventoSessionClosed
                {
                    Id = session.Id,
                    ApplicationId = session.ApplicationId,
                    UserId = session.UserId,
                    ProviderName = session.ProviderName,
                    GeoLocation = new GeoLocation
                    {
                        Country = session.GeoLocation.Country,
                        City = session.GeoLocation.City,
                        Latitude = session.GeoLocation.Latitude,
                        Longitude = session.GeoLocation.Longitude,
                        IpAddress = session.GeoLocation.IpAddress,
                        Region = session.GeoLocation.Region,
                        ZipCode = session.GeoLocation.ZipCode,
                    },
                    UserAgent = session.UserAgent,
                    CreationDate = session.CreationDate,
                };

                // UpdateAsync already announced a Valid session, and a closed one is not announced again.
                if (previousStatus == Status.Inactive)
                    await _brokerEventos.PublishAsync(evento);
            }
            catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
            {
                // A failed update or publish is recorded and not counted; the next session is
                // still processed.
                exceptions ??= [];
                exceptions.Add(exception);

                continue;
            }

            result++;
        }

        // Any failure replaces the count with an AggregateException; for example 5 matches with 1
        // failure throws instead of returning 4.
        if (exceptions is not null)
        {
            throw new AggregateException(Resources.ID0249, exceptions);
        }

        return result;
    }

    /// <inheritdoc/>
    public virtual async ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken)
    {
        // A null or empty subject throws instead of matching every session.
        if (string.IsNullOrEmpty(subject))
        {
            throw new ArgumentException(Resources.ID0195, nameof(subject));
        }

        List<Exception>? exceptions = null;

        long result = 0;

        // Every session of the subject is loaded, whatever its status, and goes through the same
        // status change and event logic as RevokeAsync.
        var sessions = await BaseDeDatos.Sessions.AsNoTracking().Where(session => session.UserId == subject).ToListAsync(cancellationToken);

        foreach (Session<TUser> session in sessions)
        {
            var previousStatus = session.Status;
            session.Status = Status.Revoked;

            try
            {
                await UpdateAsync(session, cancellationToken);
                var evento = new EventoSessionClosed
                {
                    Id = session.Id,
                    ApplicationId = session.ApplicationId,
                    UserId = session.UserId,
                    ProviderName = session.ProviderName,
                    GeoLocation = new GeoLocation
                    {
                        Country = session.GeoLocation.Country,
                        City = session.GeoLocation.City,
                        Latitude = session.GeoLocation.Latitude,
                        Longitude = session.GeoLocation.Longitude,
                        IpAddress = session.GeoLocation.IpAddress,
                        Region = session.GeoLocation.Region,
                        ZipCode = session.GeoLocation.ZipCode,
                    },
                    UserAgent = session.UserAgent,
                    CreationDate = session.CreationDate,
                };

                // UpdateAsync already announced a Valid session, and a closed one is not announced again.
                if (previousStatus == Status.Inactive)
                    await _brokerEventos.PublishAsync(evento);
            }
            catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception))
            {
                // Recorded as in RevokeAsync: the session is left out of the count and the loop
                // continues.
                exceptions ??= [];
                exceptions.Add(exception);

                continue;
            }

            result++;
        }

        if (exceptions is not null)
        {
            throw new AggregateException(Resources.ID0249, exceptions);
        }

        return result;
    }

    /// <inheritdoc/>
    public virtual ValueTask SetGeoLocationAsync(Session<TUser> session, GeoLocation geoLocation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Setters change only the entity in memory; nothing is saved until the entity is passed to
        // CreateAsync or UpdateAsync.
        session.GeoLocation = geoLocation;
        return default;
    }

    /// <inheritdoc/>
    public virtual ValueTask SetUserAgentAsync(Session<TUser> session, string? userAgent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        session.UserAgent = userAgent;
        return default;
    }

    /// <inheritdoc/>
    public virtual ValueTask SetCreationDateAsync(Session<TUser> session, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        session.CreationDate = date;
        return default;
    }

    /// <inheritdoc/>
    public virtual ValueTask SetExpirationDateAsync(Session<TUser> session, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        session.ExpirationDate = date;
        return default;
    }

    /// <inheritdoc/>
    public virtual ValueTask SetRedemptionDateAsync(Session<TUser> session, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        session.RedemptionDate = date;
        return default;
    }

    /// <inheritdoc/>
    public virtual ValueTask SetLastActivityAsync(Session<TUser> session, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Unlike the other date setters, a null last activity is refused.
        if (date is null)
        {
            throw new ArgumentNullException(nameof(date));
        }

        session.LastActivity = date.Value;
        return default;
    }

    public virtual ValueTask SetStatusAsync(Session<TUser> session, string? status, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // A null status throws ArgumentException; any other string is turned into Status by
        // MapeaEnum.
        session.Status = status switch
        {
            null => throw new ArgumentException("Invalid status"),
            _ => status.MapeaEnum<Status>(),
        };

        return default;
    }

    /// <inheritdoc/>
    public virtual ValueTask SetSubjectAsync(Session<TUser> session, string? subject, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        session.UserId = subject;
        return default;
    }

    /// <inheritdoc/>
    public async ValueTask SetApplicationIdAsync(Session<TUser> session, string? identifier, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // A non-empty id must name an existing application; null or empty clears both the
        // navigation and the id.
        if (!string.IsNullOrEmpty(identifier))
        {
            string key = identifier;

            // If no application matches, the throw happens before either property is assigned, so
            // the session keeps its previous application.
            session.Application = await BaseDeDatos.Applications
                .Where(application => application.Id.Equals(key))
                .FirstOrDefaultAsync(cancellationToken) ?? throw new InvalidOperationException(Resources.ID0250);
            // The id is set together with the navigation so the two stay consistent.
            session.ApplicationId = key;
        }
        else
        {
            session.Application = null;
            session.ApplicationId = null;
        }
    }
    /// <inheritdoc/>
    public virtual ValueTask SetProviderNameAsync(Session<TUser> session, string? providerName, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        session.ProviderName = providerName;
        return default;
    }

    /// <inheritdoc/>
    public virtual ValueTask SetProviderSessionIdAsync(Session<TUser> session, string? providerSessionId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        session.ProviderSessionId = providerSessionId;
        return default;
    }

    /// <inheritdoc/>
    public virtual async ValueTask UpdateAsync(Session<TUser> session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Reads the stored row untracked to learn its status before the write; the event choice
        // below compares that stored status with the one on the passed entity.
        Session<TUser>? existingSession = await BaseDeDatos.Sessions
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == session.Id, cancellationToken);

        // If the session doesn't exist, throw an exception.
        if (existingSession is null)
        {
            // A session missing from the database is neither written nor announced.
            throw new InvalidOperationException(Resources.ID0251);
        }

        // Generate a new expected concurrency token before updating the session in the database
        // to ensure concurrent calls don't both succeed when updating the same session.
        var concurrencyToken = session.ConcurrencyToken;
        // The old token, read first, is what UpdateSessionAsync receives; assigning the new GUID
        // before reading it would pass the new value instead.
        session.ConcurrencyToken = Guid.NewGuid().ToString();

        // Events follow this write, so an update that throws announces nothing.
        await BaseDeDatos.UpdateSessionAsync(session, concurrencyToken, cancellationToken);

        // Leaving Valid for Rejected, Revoked or Redeemed publishes a closed event; Valid to Valid
        // or to Inactive publishes nothing.
        if (existingSession.Status == Status.Valid)
        {
            if (session.Status == Status.Rejected || session.Status == Status.Revoked || session.Status == Status.Redeemed)
            {
                var evento = new EventoSessionClosed
                {
                    Id = session.Id,
                    ApplicationId = session.ApplicationId,
                    UserId = session.UserId,
                    ProviderName = session.ProviderName,
                    GeoLocation = new GeoLocation
                    {
                        Country = session.GeoLocation.Country,
                        City = session.GeoLocation.City,
                        Latitude = session.GeoLocation.Latitude,
                        Longitude = session.GeoLocation.Longitude,
                        IpAddress = session.GeoLocation.IpAddress,
                        Region = session.GeoLocation.Region,
                        ZipCode = session.GeoLocation.ZipCode,
                    },
                    UserAgent = session.UserAgent,
                    CreationDate = session.CreationDate,
                };

                await _brokerEventos.PublishAsync(evento);
            }
        }

        // Entering Valid from any other status publishes a created event, which is how a session
        // inserted as Inactive is announced later.
        if (existingSession.Status != Status.Valid)
        {
            if (session.Status == Status.Valid)
            {
                var evento = new EventoSessionCreated
                {
                    Id = session.Id,
                    ApplicationId = session.ApplicationId,
                    UserId = session.UserId,
                    ProviderName = session.ProviderName,
                    GeoLocation = new GeoLocation
                    {
                        Country = session.GeoLocation.Country,
                        City = session.GeoLocation.City,
                        Latitude = session.GeoLocation.Latitude,
                        Longitude = session.GeoLocation.Longitude,
                        IpAddress = session.GeoLocation.IpAddress,
                        Region = session.GeoLocation.Region,
                        ZipCode = session.GeoLocation.ZipCode,
                    },
                    UserAgent = session.UserAgent,
                    CreationDate = session.CreationDate,
                };

                await _brokerEventos.PublishAsync(evento);
            }
        }
    }
}
