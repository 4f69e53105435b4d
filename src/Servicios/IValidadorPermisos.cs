namespace Dalrazo.OpenId.Servicios;

/// <summary>
/// Servicio para validar los permisos.
/// </summary>
public interface IValidadorPermisos
{
    /// <summary>
    /// Obtiene los permisos registrados.
    /// </summary>
    IQueryable<string> GetPermisos();

    /// <summary>
    /// Reports whether the given permission is among the registered ones.
    /// </summary>
    Task<bool> ExistsPermisoAsync(string permission);
};
