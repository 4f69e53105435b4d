/*
 * Keeps an in-memory list of allowed OpenIddict permission strings and answers whether a given
 * permission is in it. The constructor fills the list from four protected default lists:
 * endpoints, grant types, response types, and scope permissions made by putting the scope prefix
 * in front of standard scope names. Derived classes can reshape the list with the protected clear,
 * add and remove helpers. The scope helpers add the prefix, so callers pass bare scope names.
 * ValidScopes strips the prefix off again.
 */
using OpenIddict.Abstractions;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.Services;

public class PermissionValidator : IPermissionValidator
{
    /// <summary>
    /// The single source of truth for ValidateAsync. The empty initializer is replaced in the
    /// constructor, and a derived constructor runs after it, so derived classes see the defaults
    /// already loaded.
    /// </summary>
    private readonly List<string> _validPermissions = [];

    protected readonly List<string> _defaultEndpointPermissions =
    [
        Permissions.Endpoints.Authorization,
        Permissions.Endpoints.DeviceAuthorization,
        Permissions.Endpoints.EndSession,
        Permissions.Endpoints.Introspection,
        Permissions.Endpoints.Revocation,
        Permissions.Endpoints.Token
    ];

    protected readonly List<string> _defaultGrantTypePermissions =
    [
        Permissions.GrantTypes.AuthorizationCode,
        Permissions.GrantTypes.ClientCredentials,
        Permissions.GrantTypes.DeviceCode,
        Permissions.GrantTypes.Implicit,
        Permissions.GrantTypes.Password,
        Permissions.GrantTypes.RefreshToken
    ];

    protected readonly List<string> _defaultResponseTypePermissions =
    [
        Permissions.ResponseTypes.None,
        Permissions.ResponseTypes.Token,
        Permissions.ResponseTypes.IdToken,
        Permissions.ResponseTypes.IdTokenToken,
        Permissions.ResponseTypes.Code,
        Permissions.ResponseTypes.CodeToken,
        Permissions.ResponseTypes.CodeIdToken,
        Permissions.ResponseTypes.CodeIdTokenToken
    ];

    protected readonly List<string> _defaultScopePermissions =
    [
        Permissions.Prefixes.Scope + OpenIddictConstants.Scopes.Email,
        Permissions.Prefixes.Scope + OpenIddictConstants.Scopes.Profile,
        Permissions.Prefixes.Scope + OpenIddictConstants.Scopes.Roles,
        Permissions.Prefixes.Scope + OpenIddictConstants.Scopes.Phone,
        Permissions.Prefixes.Scope + OpenIddictConstants.Scopes.Address
    ];

    public PermissionValidator()
    {
        // Field initializers run before this body, so the four default lists are already filled
        // when they are spread here.
        _validPermissions =
        [
            .. _defaultEndpointPermissions,
            .. _defaultGrantTypePermissions,
            .. _defaultResponseTypePermissions,
            .. _defaultScopePermissions
        ];
    }

    /// <summary>
    /// The lookup is synchronous and uses the default ordinal, case-sensitive string comparison.
    /// The result is wrapped in a completed task to fit the async interface.
    /// </summary>
    public Task<bool> ValidateAsync(string permission)
    {
        if(string.IsNullOrWhiteSpace(permission))
        {
            throw new ArgumentException("Permission cannot be null or empty.", nameof(permission));
        }

        return Task.FromResult(_validPermissions.Contains(permission));
    }

    protected void ClearPermissions()
    {
        // After this, ValidateAsync returns false for everything until permissions are added
        // again.
        _validPermissions.Clear();
    }

    protected void AddValidPermission(string permission)
    {
        if(string.IsNullOrWhiteSpace(permission))
        {
            throw new ArgumentException("Permission cannot be null or empty.", nameof(permission));
        }

        // Skipping duplicates keeps each entry unique, so a single Remove call fully removes a
        // permission.
        if(!_validPermissions.Contains(permission))
        {
            _validPermissions.Add(permission);
        }
    }

    protected void AddValidScope(string scope)
    {
        if(string.IsNullOrWhiteSpace(scope))
        {
            throw new ArgumentException("Scope cannot be null or empty.", nameof(scope));
        }

        // The caller passes a bare name such as a custom scope, and the entry is stored under the
        // scope prefix plus that name.
        AddValidPermission(Permissions.Prefixes.Scope + scope);
    }

    protected void RemoveValidPermission(string permission)
    {
        if(string.IsNullOrWhiteSpace(permission))
        {
            throw new ArgumentException("Permission cannot be null or empty.", nameof(permission));
        }

        // Remove returns false when the permission is absent. That result is discarded, so
        // removing an unknown permission does nothing.
        _ = _validPermissions.Remove(permission);
    }

    protected void RemoveValidScope(string scope)
    {
        if(string.IsNullOrWhiteSpace(scope))
        {
            throw new ArgumentException("Scope cannot be null or empty.", nameof(scope));
        }

        RemoveValidPermission(Permissions.Prefixes.Scope + scope);
    }

    /// <summary>
    /// A read-only wrapper over the live list, so later add or remove calls are visible through it.
    /// </summary>
    public IEnumerable<string> ValidPermissions => _validPermissions.AsReadOnly();
    /// <summary>
    /// Evaluated lazily on each enumeration. It keeps only prefixed entries and cuts off the prefix
    /// length, so prefix plus "email" yields "email".
    /// </summary>
    public IEnumerable<string> ValidScopes => _validPermissions
        .Where(p => p.StartsWith(Permissions.Prefixes.Scope))
        .Select(p => p.Substring(Permissions.Prefixes.Scope.Length));
}
