using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Modelos;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Id defaults to a new ShortGuid and ConcurrencyToken to a new Guid string. Every link is
/// optional: a token may have no application, authorization, user or session, so code reading them
/// must allow null. CreationDate, ExpirationDate and RedemptionDate have no default and stay null
/// until set. A token points to its session directly and not only through its authorization. Its
/// SessionId and that authorization's SessionId are separate values that can be set independently.
/// </summary>
public class Token<TUser> where TUser : User<TUser>
{
    /// <summary>
    /// Gets o sets the application identifier.
    /// </summary>
    public virtual string? ApplicationId { get; set; }

    /// <summary>
    /// Gets the associated application.
    /// </summary>
    public virtual Application<TUser>? Application { get; set; }

    /// <summary>
    /// Gets or sets the authorization identifier.
    /// </summary>
    public virtual string? AuthorizationId { get; set; }

    /// <summary>
    /// Gets the associated authorization.
    /// </summary>
    public virtual Authorization<TUser>? Authorization { get; set; }

    /// <summary>
    /// Gets the concurrency token.
    /// </summary>
    public virtual string ConcurrencyToken { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Gets or sets the date on which the token was created.
    /// </summary>
    public virtual DateTimeOffset? CreationDate { get; set; }

    /// <summary>
    /// Gets or sets the date on which the token will expire.
    /// </summary>
    public virtual DateTimeOffset? ExpirationDate { get; set; }

    /// <summary>
    /// Gets the unique identifier associated with the token.
    /// </summary>
    public virtual string Id { get; set; } = ShortGuid.New();

    /// <summary>
    /// Gets or sets the payload of the token, depending on its type.
    /// For access and identity tokens, it's usually the serialized security principal.
    /// For refresh tokens, it's an encrypted blob containing the serialized security principal.
    /// </summary>
    public virtual string? Payload { get; set; }

    /// <summary>
    /// Gets or sets the additional properties serialized as a JSON object.
    /// </summary>
    public virtual Dictionary<string, JsonElement>? Properties { get; set; }

    /// <summary>
    /// Gets or sets the date on which the token was redeemed.
    /// </summary>
    public virtual DateTimeOffset? RedemptionDate { get; set; }

    /// <summary>
    /// Gets or sets the reference identifier associated with the token.
    /// </summary>
    public virtual string? ReferenceId { get; set; }

    /// <summary>
    /// Gets or sets the token status.
    /// </summary>
    public virtual Status Status { get; set; }

    /// <summary>
    /// Gets o sets the user identifier associated with the current token.
    /// </summary>
    public virtual string? UserId { get; set; }

    /// <summary>
    /// Gets or sets the token type.
    /// </summary>
    public virtual TokenType Type { get; set; }

    /// <summary>
    /// Gets or sets the user associated with the current token.
    /// </summary>
    public virtual TUser? User { get; set; }

    /// <summary>
    /// Gets or sets the session identifier associated with the current token.
    /// </summary>
    public virtual string? SessionId { get; set; }

    /// <summary>
    /// Gets or sets the session associated with the current token.
    /// </summary>
    public virtual Session<TUser>? Session { get; set; }
}
