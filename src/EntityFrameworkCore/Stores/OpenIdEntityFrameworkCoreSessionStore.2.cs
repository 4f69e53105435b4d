/*
 * Stores, finds, counts, deletes, prunes and revokes session entities through an Entity Framework
 * Core DbContext that is fetched from the injected context provider on every call, so all methods
 * share that provider's context and its change tracker. Queries return tracked entities, so the
 * property setters here only change those objects in memory, and a caller persists the changes
 * through UpdateAsync. CreateAsync, DeleteAsync, UpdateAsync, PruneAsync and both revoke methods
 * save to the database themselves. Dates cross the boundary as DateTimeOffset and are stored as
 * UTC DateTime values. Identifiers cross as strings and are converted to and from TKey by the key
 * type's TypeDescriptor converter.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore;
using OpenIddict.EntityFrameworkCore.Models;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.EntityFrameworkCore.Models;
using Dalrazo.OpenId.EntityFrameworkCore.NET8.Stores;
using Dalrazo.OpenId.Extensions;
using static OpenIddict.Abstractions.OpenIddictExceptions;
using static Dalrazo.OpenId.Abstractions.Resources;
using static Dalrazo.OpenId.Abstractions.SessionConstants;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores;

/// <summary>
/// <para>
/// Provides methods allowing to manage the sessions stored in a database using Entity Framework Core.
/// </para>
/// </summary>
public class OpenIdEntityFrameworkCoreSessionStore<TSession, TApplication, TAuthorization, TToken, TKey>
	: IOpenIdSessionStore<TSession>
	where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
	where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
	where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
	where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
	where TKey : IEquatable<TKey> {

	/// <summary>
	/// Each dependency is required, and a null argument throws ArgumentNullException before any
	/// property is set.
	/// </summary>
	public OpenIdEntityFrameworkCoreSessionStore(
		IMemoryCache cache,
		IOpenIddictEntityFrameworkCoreContext context,
		IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) {
		Cache = cache ?? throw new ArgumentNullException(nameof(cache));
		Context = context ?? throw new ArgumentNullException(nameof(context));
		Options = options ?? throw new ArgumentNullException(nameof(options));
	}

	protected IMemoryCache Cache { get; }

	/// <summary>
	/// Gives the DbContext used by every method; each call awaits GetDbContextAsync instead of
	/// caching the context in a field.
	/// </summary>
	protected IOpenIddictEntityFrameworkCoreContext Context { get; }
	protected IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> Options { get; }

	/// <summary>
	/// LongCountAsync returns a long, so tables with more rows than int.MaxValue still count
	/// correctly.
	/// </summary>
	public virtual async ValueTask<long> CountAsync(CancellationToken cancellationToken) {
		var dbContext = await Context.GetDbContextAsync(cancellationToken);
		return await dbContext.Set<TSession>()
			.LongCountAsync(cancellationToken);
	}

	/// <summary>
	/// The caller's query receives the untracked session set and may filter or project it, and the
	/// count is taken over whatever sequence it returns.
	/// </summary>
	public virtual async ValueTask<long> CountAsync<TResult>(Func<IQueryable<TSession>, IQueryable<TResult>> query, CancellationToken cancellationToken) {
		if (query is null) {
			throw new ArgumentNullException(nameof(query));
		}

		var dbContext = await Context.GetDbContextAsync(cancellationToken);
		return await query(dbContext.Set<TSession>())
			.LongCountAsync(cancellationToken);
	}

	/// <summary>
	/// Adds the session and saves at once, so the entity stays tracked afterwards and FindByIdAsync
	/// can return this same instance from the tracker.
	/// </summary>
	public virtual async ValueTask CreateAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		var dbContext = await Context.GetDbContextAsync(cancellationToken);
		dbContext.Add(session);
		await dbContext.SaveChangesAsync(cancellationToken);
	}

	/// <summary>
	/// Removes, in one unit of work, the tokens of authorizations tied to the session, those
	/// authorizations, the session's tokens that have no authorization, and finally the session
	/// itself.
	/// </summary>
	public virtual async ValueTask DeleteAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		var dbContext = await Context.GetDbContextAsync(cancellationToken);
		// With a retrying execution strategy, EF Core requires a user-started transaction to run
		// inside ExecuteAsync, so a retry replays the reads, removals and save together.
		var strategy = dbContext.Database.CreateExecutionStrategy();
		
		await strategy.ExecuteAsync(async () => {
			// Serializable isolation keeps rows read here from being changed by other transactions
			// before the save commits.
			using var transaction = await dbContext.Database.BeginTransactionAsync(
				System.Data.IsolationLevel.Serializable, cancellationToken);

			// Include loads each authorization's tokens so they can be removed explicitly before
			// their authorization.
			var authorizations = await (from authorization in dbContext.Set<TAuthorization>()
					.Include(authorization => authorization.Tokens)
					.AsTracking()
				join element in dbContext.Set<TSession>().AsTracking() on authorization.Session!.Id equals element.Id
				where element.Id!.Equals(session.Id)
				select authorization).ToListAsync(cancellationToken);

			foreach (var authorization in authorizations) {
				foreach (var token in authorization.Tokens) {
					dbContext.Remove(token);
				}
				dbContext.Remove(authorization);
			}

			// Only tokens with no authorization are read here, because tokens belonging to an
			// authorization were already marked for removal above.
			var tokens = await (from token in dbContext.Set<TToken>().AsTracking()
				where token.Authorization == null
				join element in dbContext.Set<TSession>().AsTracking() on token.Session!.Id equals element.Id
				where element.Id!.Equals(session.Id)
				select token).ToListAsync(cancellationToken);
			foreach (var token in tokens) {
				dbContext.Remove(token);
			}

			dbContext.Remove(session);

			try {
				await dbContext.SaveChangesAsync(cancellationToken);
				transaction?.Commit();
			}
			catch (DbUpdateConcurrencyException exception) {
				dbContext.Entry(session).State = EntityState.Detached;

				foreach (var authorization in authorizations) {
					dbContext.Entry(authorization).State = EntityState.Detached;
				}

				foreach (var token in tokens) {
					dbContext.Entry(token).State = EntityState.Detached;
				}

				throw new ConcurrencyException(ID0239, exception);
			}
		});
	}

	/// <summary>
	/// Each non-empty filter adds an AND condition and null or empty filters are ignored, so
	/// calling with all four empty streams every session.
	/// </summary>
	public virtual IAsyncEnumerable<TSession> FindAsync(string? subject, string? status, string? providerName,
		string? providerSessionId, CancellationToken cancellationToken) {

		return ExecuteAsync(cancellationToken);

		// Nothing runs until the caller starts enumerating, because the query is built inside this
		// local iterator.
		async IAsyncEnumerable<TSession> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken) {
			var dbContext = await Context.GetDbContextAsync(cancellationToken);

			var query = dbContext.Set<TSession>().AsTracking();
			if (!String.IsNullOrEmpty(subject)) {
				query = query.Where(session => session.Subject == subject);
			}
			if (!String.IsNullOrEmpty(status)) {
				query = query.Where(session => session.Status == status);
			}
			if (!String.IsNullOrEmpty(providerName)) {
				query = query.Where(session => session.ProviderName == providerName);
			}
			if (!String.IsNullOrEmpty(providerSessionId)) {
				query = query.Where(session => session.ProviderSessionId == providerSessionId);
			}

			await foreach (var session in query.AsAsyncEnumerable()) {
				yield return session;
			}
		}
	}

	/// <summary>
	/// Converts the string to TKey first, so an identifier the key converter can't parse fails here
	/// rather than in the query.
	/// </summary>
	public virtual async ValueTask<TSession?> FindByIdAsync(string identifier, CancellationToken cancellationToken) {
		if (String.IsNullOrEmpty(identifier)) {
			throw new ArgumentException(ID0195, nameof(identifier));
		}

		var dbContext = await Context.GetDbContextAsync(cancellationToken);
		var key = ConvertIdentifierFromString(identifier);

		// Eagerly load the session from the entity tracker, if one can be found.
		var session = dbContext.ChangeTracker.Entries<TSession>()
			.Where(entry => entry.Entity.Id is not null && entry.Entity.Id.Equals(key))
			.Select(entry => entry.Entity)
			.FirstOrDefault();

		if (session is not null) {
			return session;
		}

		// AsTracking is used so the loaded entity can later be changed and saved through
		// UpdateAsync.
		var query = dbContext.Set<TSession>().AsTracking()
			.Where(session => session.Id!.Equals(key));

		return await query.FirstOrDefaultAsync(cancellationToken);
	}

	/// <summary>
	/// The empty-subject check sits outside the local iterator so it throws when the method is
	/// called, not when enumeration first advances.
	/// </summary>
	public virtual IAsyncEnumerable<TSession> FindBySubjectAsync(string subject, CancellationToken cancellationToken) {
		if (String.IsNullOrEmpty(subject)) {
			throw new ArgumentException(ID0198, nameof(subject));
		}

		return ExecuteAsync(cancellationToken);

		async IAsyncEnumerable<TSession> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken) {
			var dbContext = await Context.GetDbContextAsync(cancellationToken);

			await foreach (var session in dbContext.Set<TSession>().AsTracking()
				.Where(session => session.Subject == subject)
				.AsAsyncEnumerable()) {
				yield return session;
			}
		}
	}

	/// <summary>
	/// The state argument lets the caller pass values to the query without a closure; the first
	/// result is returned, or default when none matches.
	/// </summary>
	public virtual async ValueTask<TResult?> GetAsync<TState, TResult>(
		Func<IQueryable<TSession>, TState, IQueryable<TResult>> query,
		TState state, CancellationToken cancellationToken) {
		if (query is null) {
			throw new ArgumentNullException(nameof(query));
		}

		var dbContext = await Context.GetDbContextAsync(cancellationToken);
		return await query(dbContext.Set<TSession>().AsTracking(), state).FirstOrDefaultAsync(cancellationToken);
	}

	/// <summary>
	/// A null date yields a completed ValueTask holding null.
	/// </summary>
	public virtual ValueTask<DateTimeOffset?> GetCreationDateAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		if (session.CreationDate is null) {
			return new();
		}

		// SpecifyKind marks the stored value as UTC, so a stored 10:00 becomes 10:00+00:00 rather
		// than being read as local time when converted to DateTimeOffset.
		return new(DateTime.SpecifyKind(session.CreationDate.Value, DateTimeKind.Utc));
	}

	public virtual ValueTask<DateTimeOffset?> GetExpirationDateAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		if (session.ExpirationDate is null) {
			return new();
		}

		return new(DateTime.SpecifyKind(session.ExpirationDate.Value, DateTimeKind.Utc));
	}

	public virtual ValueTask<string?> GetIdAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		// A default key, such as 0 for an int key, converts to null here.
		return new(ConvertIdentifierToString(session.Id));
	}

	public virtual ValueTask<DateTimeOffset?> GetRedemptionDateAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		if (session.RedemptionDate is null) {
			return new();
		}

		return new(DateTime.SpecifyKind(session.RedemptionDate.Value, DateTimeKind.Utc));
	}

	public virtual ValueTask<string?> GetStatusAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		return new(session.Status);
	}

	public virtual ValueTask<string?> GetSubjectAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		return new(session.Subject);
	}

	public virtual ValueTask<string?> GetApplicationIdAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		// Returns null when the session has no application id; otherwise the id's ToString result.
		return new(session.ApplicationId?.ToString());
	}

	public virtual ValueTask<string?> GetProviderNameAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		return new(session.ProviderName);
	}

	public virtual ValueTask<string?> GetProviderSessionIdAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		return new(session.ProviderSessionId);
	}

	/// <summary>
	/// Activator needs an accessible parameterless constructor, and a MemberAccessException is
	/// returned as a faulted ValueTask, so the caller sees InvalidOperationException when awaiting
	/// rather than at the call.
	/// </summary>
	public virtual ValueTask<TSession> InstantiateAsync(CancellationToken cancellationToken) {
		try {
			return new(Activator.CreateInstance<TSession>());
		}
		catch (MemberAccessException exception) {
			return new(Task.FromException<TSession>(new InvalidOperationException(ID0248, exception)));
		}
	}

	/// <summary>
	/// Sorting by Id keeps pages stable between calls; offset is applied before count, so offset 20
	/// and count 10 yield the 21st through 30th sessions, and a null value skips that step.
	/// </summary>
	public virtual IAsyncEnumerable<TSession> ListAsync(int? count, int? offset, CancellationToken cancellationToken) {
		return ExecuteAsync(cancellationToken);

		async IAsyncEnumerable<TSession> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken) {
			var dbContext = await Context.GetDbContextAsync(cancellationToken);

			var query = dbContext.Set<TSession>().OrderBy(session => session.Id).AsTracking();
			if (offset.HasValue) {
				query = query.Skip(offset.Value);
			}

			if (count.HasValue) {
				query = query.Take(count.Value);
			}

			await foreach (var session in query.AsAsyncEnumerable()) {
				yield return session;
			}
		}
	}

	/// <summary>
	/// Works like GetAsync but streams every result of the caller's query over the tracked set
	/// instead of only the first.
	/// </summary>
	public virtual IAsyncEnumerable<TResult> ListAsync<TState, TResult>(
		Func<IQueryable<TSession>, TState, IQueryable<TResult>> query,
		TState state, CancellationToken cancellationToken) {
		if (query is null) {
			throw new ArgumentNullException(nameof(query));
		}

		return ExecuteAsync(cancellationToken);

		async IAsyncEnumerable<TResult> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken) {
			var dbContext = await Context.GetDbContextAsync(cancellationToken);

			await foreach (var session in query(dbContext.Set<TSession>()
				.AsTracking(), state).AsAsyncEnumerable()) {
				yield return session;
			}
		}
	}

	/// <summary>
	/// Deletes matching sessions in batches of at most 1,000 and runs at most 1,000 batches, so one
	/// call removes at most 1,000,000 sessions; failures are gathered and thrown together once the
	/// loop ends.
	/// </summary>
	public virtual async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken) {
		List<Exception>? exceptions = null;

		var result = 0L;
		// The threshold is converted to UTC so it compares directly with the stored UTC creation
		// dates.
		var date = threshold.UtcDateTime;

		var dbContext = await Context.GetDbContextAsync(cancellationToken);
		for (var index = 0; index < 1_000; index++) {
			// Cancellation is checked before each batch, so an interrupted prune keeps the batches
			// already committed.
			cancellationToken.ThrowIfCancellationRequested();

			// Each batch runs inside the execution strategy with its own transaction, so a retry
			// replays only that batch.
			var strategy = dbContext.Database.CreateExecutionStrategy();
			
			var count = await strategy.ExecuteAsync(async () => {
				using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken);

				// Because && binds tighter than ||, a session created before the threshold is
				// pruned when its status is neither inactive nor valid, when it has expired, or
				// when it has no tokens; for example, a revoked one is pruned while a valid,
				// unexpired one with tokens is kept.
				var sessions = await dbContext.Set<TSession>()
					.Include(session => session.Tokens)
					.AsTracking()
					.Where(session => session.CreationDate < date)
					.Where(session => session.Status != "inactive" && session.Status != "valid" ||
								session.ExpirationDate < DateTime.UtcNow ||
								!session.Tokens.Any())
					.OrderBy(session => session.Id)
					.Take(1_000)
					.ToListAsync(cancellationToken);

				// An empty batch returns zero, and the loop below breaks on zero.
				if (sessions.Count is 0) {
					return 0;
				}

				dbContext.RemoveRange(sessions);

				try {
					await dbContext.SaveChangesAsync(cancellationToken);
					transaction?.Commit();
				}
				catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception)) {
					exceptions ??= [];
					exceptions.Add(exception);
				}

				return sessions.Count;
			});
			if (count is 0) {
				break;
			}

			result += count;
		}

		if (exceptions is not null) {
			throw new AggregateException(ID0249, exceptions);
		}

		return result;
	}

	/// <summary>
	/// Marks every matching session revoked and saves each one separately, so one failed save does
	/// not stop the rest; with all four filters empty, every session is revoked.
	/// </summary>
	public virtual async ValueTask<long> RevokeAsync(string? subject, string? status, string? providerName,
		string? providerSessionId, CancellationToken cancellationToken) {
		List<Exception>? exceptions = null;

		var context = await Context.GetDbContextAsync(cancellationToken);
		// Tracking is forced whatever the bulk operations option says, because the loop below saves
		// status changes through the change tracker.
		IQueryable<TSession> query = context.Set<TSession>().AsTracking();

		if (!String.IsNullOrEmpty(subject)) {
			query = query.Where(session => session.Subject == subject);
		}
		if (!String.IsNullOrEmpty(status)) {
			query = query.Where(session => session.Status == status);
		}
		if (!String.IsNullOrEmpty(providerName)) {
			query = query.Where(session => session.ProviderName == providerName);
		}
		if (!String.IsNullOrEmpty(providerSessionId)) {
			query = query.Where(session => session.ProviderSessionId == providerSessionId);
		}

		var result = 0L;
		// All matches are loaded first so that SaveChangesAsync never runs while the query's
		// reader is still open.
		var sessions = await query.ToListAsync(cancellationToken);

		foreach (var session in sessions) {
			session.Status = "revoked";

			try {
				await context.SaveChangesAsync(cancellationToken);
				result++;
			}
			catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception)) {
				context.Entry(session).State = EntityState.Detached;
				exceptions ??= [];
				exceptions.Add(exception);
			}
		}

		if (exceptions is not null) {
			throw new AggregateException(ID0249, exceptions);
		}

		return result;
	}

	/// <summary>
	/// Same per-session revoke loop as RevokeAsync, restricted to one subject, which must be
	/// non-empty.
	/// </summary>
	public virtual async ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken) {
		if (String.IsNullOrEmpty(subject)) {
			throw new ArgumentException(ID0195, nameof(subject));
		}

		List<Exception>? exceptions = null;

		var context = await Context.GetDbContextAsync(cancellationToken);
		var query = context.Set<TSession>().AsTracking().Where(session => session.Subject == subject);

		var result = 0L;
		var sessions = await query.ToListAsync(cancellationToken);

		foreach (var session in sessions) {
			session.Status = "revoked";

			try {
				await context.SaveChangesAsync(cancellationToken);
				result++;
			}
			catch (Exception exception) when (!OpenIdHelpers.IsFatal(exception)) {
				context.Entry(session).State = EntityState.Detached;
				exceptions ??= [];
				exceptions.Add(exception);
			}
		}

		if (exceptions is not null) {
			throw new AggregateException(ID0249, exceptions);
		}

		return result;
	}

	/// <summary>
	/// Only the in-memory entity changes; UtcDateTime turns 12:00+02:00 into 10:00 stored, and null
	/// clears the date.
	/// </summary>
	public virtual ValueTask SetCreationDateAsync(
		TSession session, DateTimeOffset? date, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		session.CreationDate = date?.UtcDateTime;

		return default;
	}

	public virtual ValueTask SetExpirationDateAsync(
		TSession session, DateTimeOffset? date, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		session.ExpirationDate = date?.UtcDateTime;

		return default;
	}

	public virtual ValueTask SetRedemptionDateAsync(
		TSession session, DateTimeOffset? date, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		session.RedemptionDate = date?.UtcDateTime;

		return default;
	}

	public virtual ValueTask SetStatusAsync(TSession session, string? status, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		session.Status = status;

		return default;
	}

	public virtual ValueTask SetSubjectAsync(TSession session, string? subject, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		session.Subject = subject;

		return default;
	}

	/// <summary>
	/// A non-empty identifier is resolved from the tracker, then the database, and an unknown one
	/// throws InvalidOperationException; an empty or null identifier clears the application.
	/// </summary>
	public async ValueTask SetApplicationIdAsync(
		TSession session, string? identifier, CancellationToken cancellationToken = default) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		var dbContext = await Context.GetDbContextAsync(cancellationToken);

		if (!string.IsNullOrEmpty(identifier)) {
			var key = ConvertIdentifierFromString(identifier);

			// Eagerly load the application from the entity tracker, if one can be found.
			var application = dbContext.ChangeTracker.Entries<TApplication>()
				.Where(entry => entry.Entity.Id is not null && entry.Entity.Id.Equals(key))
				.Select(entry => entry.Entity)
				.FirstOrDefault();

			application ??= await dbContext.Set<TApplication>().AsTracking()
				.Where(application => application.Id!.Equals(key))
				.FirstOrDefaultAsync(cancellationToken) ?? throw new InvalidOperationException(ID0250);

			session.Application = application;

			return;
		}

		// When the reference isn't loaded, loading it first lets the tracker see a change from a
		// loaded application to null; the load is skipped for detached entities because loading
		// needs a tracked entry.
		if (session.Application is null) {
			var reference = dbContext.Entry(session).Reference(entry => entry.Application);
			if (reference.EntityEntry.State != EntityState.Detached) {
				await reference.LoadAsync(cancellationToken);
			}
		}

		session.Application = null;
	}

	public virtual ValueTask SetProviderNameAsync(TSession session, string? providerName, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		session.ProviderName = providerName;

		return default;
	}

	public virtual ValueTask SetProviderSessionIdAsync(TSession session, string? providerSessionId, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		session.ProviderSessionId = providerSessionId;

		return default;
	}

	/// <summary>
	/// Attach throws if another instance with the same key is already tracked; UpdateAsync marks
	/// the whole entity modified and saves immediately.
	/// </summary>
	public virtual async ValueTask UpdateAsync(TSession session, CancellationToken cancellationToken) {
		if (session is null) {
			throw new ArgumentNullException(nameof(session));
		}

		var dbContext = await Context.GetDbContextAsync(cancellationToken);

		// Reattach the session entity to the context. If an instance of the session
		// entity is already attached to the context, an exception will be thrown.
		dbContext.Attach(session);
		// The token changes after Attach, so the tracker keeps the caller's loaded token as the
		// original value while the row receives a fresh one.
		session.ConcurrencyToken = Guid.NewGuid().ToString();
		dbContext.Update(session);

		try {
			await dbContext.SaveChangesAsync(cancellationToken);
		}
		catch (DbUpdateConcurrencyException exception) {
			// On a conflict the entity is detached, so the caller can reload it without clashing
			// with this stale instance.
			dbContext.Entry(session).State = EntityState.Detached;
			throw new ConcurrencyException(ID0247, exception);
		}
	}

	/// <summary>
	/// Null or empty input gives default(TKey); other strings go through the invariant-culture
	/// converter, so parsing does not depend on the thread culture and an unparsable string throws
	/// from the converter.
	/// </summary>
	public virtual TKey? ConvertIdentifierFromString(string? identifier)
		=> string.IsNullOrEmpty(identifier) ? default : (TKey?) TypeDescriptor.GetConverter(typeof(TKey)).ConvertFromInvariantString(identifier);

	/// <summary>
	/// A key equal to default(TKey) maps to null; for an int key, a session whose Id is 0 reports
	/// no identifier.
	/// </summary>
	public virtual string? ConvertIdentifierToString(TKey? identifier)
		=> Equals(identifier, default(TKey)) ? null : TypeDescriptor.GetConverter(typeof(TKey)).ConvertToInvariantString(identifier);
}
