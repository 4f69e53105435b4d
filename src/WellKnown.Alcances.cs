/*
 * Defines scope names as string constants, nested in the partial class that the other files share.
 * Each ".view" value is the same string as the matching constant in Permisos.
 */
namespace Dalrazo.OpenId;
public static partial class ConstantesOpenId
{
    public static class Alcances
    {
        /// <summary>
        /// This "oidc" value differs from Internos.OpenId ("openid"), so mixing the two yields a
        /// different scope string.
        /// </summary>
        public const string OpenId = "oidc";

        public const string MiOpenId = "yo.oidc";

        public const string Aplicaciones = "oidc.aplicaciones";

        public const string AplicacionesView = "oidc.aplicaciones.view";

        public const string Sesiones = "oidc.sesiones";

        public const string SesionesView = "oidc.sesiones.view";

        public const string Autorizaciones = "oidc.autorizaciones";

        public const string AutorizacionesView = "oidc.autorizaciones.view";

        public const string MisSesiones = "yo.oidc.sesiones";

        public const string MisSesionesView = "yo.oidc.sesiones.view";

        public const string MisAutorizaciones = "yo.oidc.autorizaciones";

        public const string MisAutorizacionesView = "yo.oidc.autorizaciones.view";

        /// <summary>
        /// Holds the standard OpenID Connect scope names, kept apart from the custom "oidc" and
        /// "yo.oidc" ones above.
        /// </summary>
        public static class Internos
        {
            public const string OfflineAccess = "offline_access";

            public const string OpenId = "openid";
        }
    }
}
