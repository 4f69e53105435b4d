using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Modelos;
using System.ComponentModel.DataAnnotations;

namespace Dalrazo.OpenId.Modelos.Dominio
{
    /// <summary>
    /// Join row tying one authorization to one scope. Both ids must be given at creation, and the
    /// row keeps its own ShortGuid Id besides them.
    /// </summary>
    public class AuthorizationScope<TUser> where TUser : User<TUser>
    {
        public virtual string Id { get; set; } = ShortGuid.New();

        /// <summary>Gets the authorization identifier.</summary>
        public virtual required string AuthorizationId { get; set; }

        /// <summary>Gets or sets the associated authorization.</summary>
        public virtual Authorization<TUser>? Authorization { get; set; }

        /// <summary>Gets the scope reference.</summary>
        public virtual required string ScopeId { get; set; }

        /// <summary>Gets or sets the associated scope.</summary>
        public virtual Scope<TUser>? Scope { get; set; }
    }
}
