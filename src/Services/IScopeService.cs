/*
 * Declares create, read, update and remove operations for domain scopes keyed by string
 * identifier.
 */
using Dalrazo.OpenId.Models.Domain;

namespace Dalrazo.OpenId.Services;

public interface IScopeService
{
    /// <summary>
    /// Returns an IQueryable that callers can keep composing before it runs.
    /// </summary>
    Task<IQueryable<Scope>> GetScopesAsync(CancellationToken cancellationToken = default);
    Task<bool> ExistScopeAsync(string id, CancellationToken cancellationToken = default);
    Task<Scope?> GetScopeAsync(string id, CancellationToken cancellationToken = default);
    Task<Scope> CreateScopeAsync(Scope scope, CancellationToken cancellationToken = default);
    Task<Scope> UpdateScopeAsync(Scope scope, CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable result covers an identifier with no matching scope.
    /// </summary>
    Task<Scope?> RemoveScopeAsync(string id, CancellationToken cancellationToken = default);


}
