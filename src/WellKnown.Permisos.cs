/*
 * Defines permission names as a prefix plus an action suffix of .view, .create, .edit or .delete.
 * The .view strings equal those in Alcances, so comparing against either constant matches.
 */
namespace Dalrazo.OpenId;

public static partial class ConstantesOpenId
{
    public static class Permisos
    {
        public const string AplicacionesView = "oidc.aplicaciones.view";

        /// <summary>
        /// Create and edit exist only for applications; sessions and authorizations have just view
        /// and delete.
        /// </summary>
        public const string AplicacionesCreate = "oidc.aplicaciones.create";

        public const string AplicacionesEdit = "oidc.aplicaciones.edit";

        public const string AplicacionesDelete = "oidc.aplicaciones.delete";

        public const string SesionesView = "oidc.sesiones.view";

        public const string SesionesDelete = "oidc.sesiones.delete";

        public const string AutorizacionesView = "oidc.autorizaciones.view";

        public const string AutorizacionesDelete = "oidc.autorizaciones.delete";

        /// <summary>
        /// The "yo." permissions are strings distinct from their "oidc." counterparts, so holding
        /// one never matches the other.
        /// </summary>
        public const string MisSesionesView = "yo.oidc.sesiones.view";

        public const string MisSesionesDelete = "yo.oidc.sesiones.delete";

        public const string MisAutorizacionesView = "yo.oidc.autorizaciones.view";

        public const string MisAutorizacionesDelete = "yo.oidc.autorizaciones.delete";
    }
}
