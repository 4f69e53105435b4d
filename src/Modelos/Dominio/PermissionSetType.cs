namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Tipo de conjunto de permisos para una aplicación.
/// Sirve para asignar permisos iniciales a una aplicación no autónoma.
/// </summary>
public enum PermissionSetType
{
    /// <summary>
    /// Aplicación principal o centralizadora, que tiene todos los permisos
    /// necesarios para centralizar la identidad y autorizar a las autonómas
    /// hijas.
    /// </summary>
    MainFrontApp,

    /// <summary>
    /// Aplicación autónoma, que maneja su propia autorización.
    /// </summary>
    AutonomousApp,

    /// <summary>
    /// Aplicación no autónoma, cuya autorización es administrable por un
    /// usuario (por ejemplo, un rol).
    /// </summary>
    UserControlledApp,

    /// <summary>
    /// Aplicación no autónoma, cuya autorización de algunos permisos
    /// dependen del usuario, mientras que la de otros permisos está en
    /// su propia aplicación autónoma.
    /// </summary>
    MixedApp
}
