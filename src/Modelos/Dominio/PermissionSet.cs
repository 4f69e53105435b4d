namespace Dalrazo.OpenId.Modelos.Dominio
{
    /// <summary>
    /// Permissions.
    /// </summary>
    public class PermissionSet
    {
        /// <summary>
        /// Permission set type.
        /// </summary>
        public virtual required PermissionSetType Type { get; set; }

        /// <summary>
        /// Permissions.
        /// </summary>
        public virtual required string[] Scopes { get; set; }
    }
}
