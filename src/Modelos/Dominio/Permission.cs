using Dalrazo.OpenId.Modelos.Dominio;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dalrazo.OpenId.Modelos.Dominio
{
    /// <summary>
    /// Permissions.
    /// </summary>
    public class Permission
    {

        /// <summary>
        /// Permission identifier.
        /// </summary>
        public virtual required string Id { get; set; }

        /// <summary>
        /// Permission type.
        /// </summary>
        public virtual PermissionType Type { get; set; }

        /// <summary>
        /// Permission display name.
        /// </summary>
        public virtual required string DisplayName { get; set; }

        /// <summary>
        /// Permission description.
        /// </summary>
        public virtual required string Description { get; set; }
    }
}
