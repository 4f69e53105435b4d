namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Permission type associated to the permissions stored in the
/// application properties.
/// </summary>
public enum PermissionType
{
    /// <summary>
    /// Indicates that the permission is associated to an endpoint.
    /// </summary>
    Endpoint,

    /// <summary>
    /// Indicates that the permission is associated to a grant type.
    /// </summary>
    Grant,

    /// <summary>
    /// Indicates that the permission is associated to a scope.
    /// </summary>
    Scope
}
