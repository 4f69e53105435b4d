using Microsoft.IdentityModel.Tokens;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Modelos;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Id defaults to a new ShortGuid and ConcurrencyToken to a fresh value, so every instance carries
/// both before it is stored. Sessions is get-only and starts as an empty set, so it is never null
/// and can only be changed in place. Authorizations and Tokens have setters but no initial value,
/// so they stay null until assigned or loaded; check them before iterating. The user link is
/// optional, and OpenIdUser holds a single Application, so from the user side there is at most one.
/// Backchannel logout URIs are a string array here, while OpenIdApplicationDescriptor holds them as
/// a set of Uri values, so moving between the two means converting each entry.
/// BackchannelLogoutSessionRequired stays false unless set.
/// </summary>
public class Application<TUser> where TUser : User<TUser>
{
    /// <summary>
    /// Get the <see cref="Application{TUser}"/> identifier.
    /// </summary>
    public virtual string Id { get; set; } = ShortGuid.New();

    /// <summary>
    /// Gets or sets the application type.
    /// </summary>
    public virtual ApplicationType ApplicationType { get; set; }

    /// <summary>
    /// Gets or sets the authorizations attached to the application.
    /// </summary>
    public virtual ICollection<Authorization<TUser>> Authorizations { get; set; }

    /// <summary>
    /// Gets or sets the client identifier associated with the current application.
    /// </summary>
    public virtual string? ClientId { get; set; }

    /// <summary>
    /// Gets or sets the client secret associated with the current
    /// application. Note: depending on the application manager used,
    /// this property may be hashed or encrypted for security reasons.
    /// </summary>
    public virtual string? ClientSecretHash { get; set; }

    /// <summary>
    /// Gets or sets the client type of the application (whether it is a confidential or a public client).
    /// </summary>
    public virtual ClientType ClientType { get; set; }

    /// <summary>
    /// Gets or sets the display name for the current application.
    /// </summary>
    public virtual string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the concurrency token.
    /// </summary>
    public virtual string? ConcurrencyToken { get; set; } = ShortGuid.New().ToString();

    /// <summary>
    /// Gets or sets the JSON Web Key set associated with the current application,
    /// which contains the public keys used to validate encrypted tokens or assertions
    /// sent by the client application, when they are signed by using a pair of asymmetric keys.
    /// </summary>
    public virtual JsonWebKeySet? JsonWebKeySet { get; set; }

    /// <summary>
    /// Gets or sets the URLs the user agent can be redirected to after a logout operation.
    /// </summary>
    public virtual string[]? PostLogoutRedirectUris { get; set; }

    /// <summary>
    /// Gets or sets the additional properties serialized as a JSON object.
    /// </summary>
    public virtual Dictionary<string, JsonElement>? Properties { get; set; }

    /// <summary>
    /// Gets or sets the URLs the user agent can be redirected to after a successful authorization/authentication operation.
    /// </summary>
    public virtual string[]? RedirectUris { get; set; }

    /// <summary>
    /// Gets the collection of sessions visited by this application.
    /// </summary>
    public virtual ICollection<Session<TUser>> Sessions { get; } = new HashSet<Session<TUser>>();

    /// <summary>
    /// Gets or sets the requirements associated with the current application.
    /// </summary>
    public virtual string[]? Requirements { get; set; }

    /// <summary>
    /// Gets or sets the additional settings associated with the current application.
    /// </summary>
    public virtual Dictionary<string, string>? Settings { get; set; }

    /// <summary>
    /// Imagen de aplicación cliente.
    /// </summary>
    public virtual string? Image { get; set; }

    /// <summary>
    /// Gets o sets the tokens associated with the current application.
    /// </summary>
    public virtual ICollection<Token<TUser>> Tokens { get; set; }

    /// <summary>
    /// Gets o sets the user identifier associated with the current application.
    /// </summary>
    public virtual string? UserId { get; set; }

    /// <summary>
    /// Gets or sets the user associated with the current application.
    /// </summary>
    public virtual TUser? User { get; set; }

    /// <summary>
    /// Gets or sets the URLs the authentication proces can visit after an abnormal termination of an application's client session.
    /// </summary>
    public virtual string[]? BackchannelLogoutUris { get; set; }

    /// <summary>
    /// Gets or sets the a value indicating whether the client application
    /// is requesting that its session be terminated by the authentication process
    /// after an abnormal termination session.
    /// </summary>
    public virtual bool BackchannelLogoutSessionRequired { get; set; } = false;
}
