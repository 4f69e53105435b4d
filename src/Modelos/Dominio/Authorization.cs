using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Modelos;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Id defaults to a new ShortGuid and ConcurrencyToken to a new Guid string, which is never null
/// here. Scopes go through AuthorizationScope rows rather than a list of names, and like Tokens
/// they start null. CreationDate has no default, so it is null until the caller sets it.
/// Application, user and session are all optional links, so an authorization may exist without any
/// of them.
/// </summary>
public class Authorization<TUser> where TUser : User<TUser>
{
    /// <summary>
    /// Gets or sets the application identifier.
    /// </summary>
    public virtual string? ApplicationId { get; set; }

    /// <summary>
    /// Gets or sets the optional application associated with this authorization.
    /// </summary>
    public virtual Application<TUser>? Application { get; set; }

    /// <summary>
    /// Gets or sets the concurrency token.
    /// </summary>
    public virtual string ConcurrencyToken { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Gets the <see cref="Authorization{TUser}"/> identifier.
    /// </summary>
    public virtual string Id { get; set; } = ShortGuid.New();

    /// <summary>
    /// Gets or sets the date on which the authorization was created.
    /// </summary>
    public virtual DateTimeOffset? CreationDate { get; set; }

    /// <summary>
    /// Gets or sets the additional properties associated with the current authorization.
    /// </summary>
    public virtual Dictionary<string, JsonElement>? Properties { get; set; }

    /// <summary>
    /// Gets or sets the scopes associated with the authorization.
    /// </summary>
    public virtual ICollection<AuthorizationScope<TUser>> Scopes { get; set; }

    /// <summary>
    /// Gets or sets the authorization status.
    /// </summary>
    public virtual Status Status { get; set; }

    /// <summary>
    /// Gets o sets the user identifier associated with the current authorization.
    /// </summary>
    public virtual string? UserId { get; set; }

    /// <summary>
    /// Gets or sets the user associated with the current authorization.
    /// </summary>
    public virtual TUser? User { get; set; }

    /// <summary>
    /// Gets or sets the session identifier associated with the current authorization.
    /// </summary>
    public virtual string? SessionId { get; set; }

    /// <summary>
    /// Gets or sets the session associated with the authorization.
    /// </summary>
    public virtual Session<TUser>? Session { get; set; }

    /// <summary>
    /// Gets or sets the tokens associated with the current authorization.
    /// </summary>
    public virtual ICollection<Token<TUser>>? Tokens { get; set; }

    /// <summary>
    /// Gets or sets the authorization type. Can be ad-hoc or permanent.
    /// </summary>
    public virtual AuthorizationType Type { get; set; }
}
