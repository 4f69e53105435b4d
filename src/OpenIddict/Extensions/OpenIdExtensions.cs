/*
 * Customizes an OpenIddict server, client and validation setup. Extension methods on the
 * OpenIddict builders remove chosen built-in event handlers and register replacements at the same
 * order, so each replacement runs in the slot the removed handler held. The replacements accept
 * JSON request bodies, answer query-mode redirects with a JSON body holding the target URI, write
 * local errors as JSON with status 200, record a session identifier on stored tokens and ad-hoc
 * authorizations, and rebuild discovery endpoints from forwarded headers sent by known proxies.
 * AddOpenIdCore builds OpenIdOptions from a callback, registers the custom stores, caches and
 * managers, and then applies these replacements. ConvertRedirectsToJson is separate middleware
 * that turns 302 responses on chosen paths into JSON.
 */
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Client;
using OpenIddict.Client.AspNetCore;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using OpenIddict.Validation;
using OpenIddict.Validation.AspNetCore;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Extensiones;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions.Cache;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.OpenIddict.Abstractions.Primitives;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.Core.Cache;
using Dalrazo.OpenId.OpenIddict.Core.Managers;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores;
using Dalrazo.OpenId.OpenIddict.Quartz;

namespace Dalrazo.OpenId.OpenIddict.Extensions;
#pragma warning disable ASP0025

/// <summary>
/// Groups the builder extensions, the replacement handlers they register and the option classes
/// they read; every handler swap follows the same pattern of remove built-in, add replacement, copy
/// order and filters.
/// </summary>
public static class OpenIdExtensions
{
	#region Methods

	/// <summary>
	/// Receives the Location value of a 302 response in ConvertRedirectsToJson and returns the
	/// object that is serialized as the JSON body sent in its place.
	/// </summary>
	public delegate object PathDelegate(string location);

	/// <summary>
	/// Replaces the client's built-in GET/POST extractor for redirection requests with an inline
	/// handler that also reads JSON POST bodies; any other request still goes through the built-in
	/// logic.
	/// </summary>
	public static OpenIddictClientBuilder AddJsonHandlers(this OpenIddictClientBuilder builder)
	{
		// The built-in descriptor is removed first, because otherwise both extractors would be
		// registered for the same event and both would run for every redirection request.
		builder.RemoveEventHandler(OpenIddictClientAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictClientEvents.ExtractRedirectionRequestContext>.Descriptor);

		builder.AddEventHandler<OpenIddictClientEvents.ExtractRedirectionRequestContext>(a =>
		{
			a.UseInlineHandler(async static context =>
			{
				// The RequireHttpRequest filter added below keeps this handler from running
				// without an ASP.NET Core request, so this throw is only a guard.
				var request = context.Transaction.GetHttpRequest() ?? throw new InvalidOperationException();
				// Only POST requests whose content type starts with application/json take the JSON
				// path; the check ignores case, so "Application/JSON; charset=utf-8" matches as
				// well. GET, form posts and requests with no content type fall through to the
				// built-in extractor.
				if (HttpMethods.IsPost(request.Method) && !string.IsNullOrEmpty(request.ContentType) && request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
				{
					// Buffering makes the body seekable, so it can be rewound after
					// ReadFromJsonAsync consumes it; without it the Position reset below could not
					// be done on a forward-only request stream.
					request.EnableBuffering();

					try
					{
						// A body holding the literal null deserializes to null; an empty
						// OpenIddictRequest is used in that case, so later handlers get an empty
						// request rather than none.
						context.Request = await request.ReadFromJsonAsync<OpenIddictRequest>() ?? new OpenIddictRequest();
					}
					finally
					{
						// The rewind sits in finally, so even when deserialization throws, any
						// later reader of the body starts at offset 0.
						request.Body.Position = 0L;
					}
				}

				else
				{
					// Non-JSON requests go to a fresh instance of the built-in extractor, so they
					// are handled exactly as the removed handler would handle them.
					await new OpenIddictClientAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictClientEvents.ExtractRedirectionRequestContext>().HandleAsync(context);
				}
			});

			a.AddFilter<OpenIddictClientAspNetCoreHandlerFilters.RequireHttpRequest>();
			// Reusing the removed descriptor's order keeps the replacement at the same position
			// relative to every other handler of this event.
			a.SetOrder(OpenIddictClientAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictClientEvents.ExtractRedirectionRequestContext>.Descriptor.Order);
		});

		return builder;
	}

	/// <summary>
	/// Client-side replacement for the query-mode authorization redirect: instead of redirecting
	/// the browser to the provider, it answers 200 with a JSON body that carries the full
	/// authorization URI, leaving navigation to whoever reads that body.
	/// </summary>
	public sealed class CustomProcessQueryRequest(IOptions<JsonSerializerOptions> options) : IOpenIddictClientHandler<OpenIddictClientEvents.ApplyAuthorizationRequestContext>
	{
		/// <summary>
		/// Serializer settings taken from dependency injection; they decide how the
		/// RedirectionResponse body is written, property naming included.
		/// </summary>
		private readonly IOptions<JsonSerializerOptions> _options = options;

		public async ValueTask HandleAsync(OpenIddictClientEvents.ApplyAuthorizationRequestContext context)
		{
			if (context is null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			// A handler that reaches this point without an ASP.NET Core response cannot write
			// anything, so it throws.
			var response = context.Transaction.GetHttpRequest()?.HttpContext.Response ??
				throw new InvalidOperationException(Abstractions.Resources.ID0114);

			// Create a new URI equivalent to the specified URI but with the current request parameters.
			var uri = QueryHelpers.AddQueryString(
				uri: context.AuthorizationEndpoint,
				queryString: [.. from parameter in context.Request.GetParameters()
							   let values = (ImmutableArray<string>?)parameter.Value
							   where values.HasValue
							   from value in values.GetValueOrDefault()
							   where !string.IsNullOrEmpty(value)
							   select new KeyValuePair<string, string>(parameter.Key, value)]);

			response.StatusCode = (int)System.Net.HttpStatusCode.OK;

			// The JSON body wraps the built URI in RedirectionResponse and serializes it with the
			// injected options.
			var jsonData = JsonSerializer.Serialize(RedirectionResponse.Create(
				uri: uri.ToString()), _options.Value);

			// The content type is set before the first write, because once WriteAsync starts the
			// response its headers can no longer change.
			response.Headers.Append("Content-Type", "application/json");
			await response.WriteAsync(jsonData);

			// Marking the request as handled stops the OpenIddict pipeline, so no later handler
			// writes its own redirect over the JSON body.
			context.HandleRequest();
		}
	}

	/// <summary>
	/// Swaps the client's built-in ProcessQueryRequest for the JSON variant at the same order; the
	/// scoped lifetime resolves the handler, and its options, from the request scope.
	/// </summary>
	public static OpenIddictClientBuilder HandleAuthorizationRedirections(this OpenIddictClientBuilder builder)
	{
		builder.RemoveEventHandler(OpenIddictClientAspNetCoreHandlers.Authentication.ProcessQueryRequest.Descriptor);

		builder.AddEventHandler<OpenIddictClientEvents.ApplyAuthorizationRequestContext>(a =>
		{
			a.UseScopedHandler<CustomProcessQueryRequest>();
			a.AddFilter<OpenIddictClientAspNetCoreHandlerFilters.RequireHttpRequest>();
			a.SetOrder(OpenIddictClientAspNetCoreHandlers.Authentication.ProcessQueryRequest.Descriptor.Order);
		});

		return builder;
	}

	/// <summary>
	/// Client-side replacement for token entry creation. It stores the entry through the token
	/// manager, as the built-in handler does, and also records the current HTTP session identifier
	/// and the application named by the caller's client_id claim. It then stamps the new entry's
	/// identifier onto the principal.
	/// </summary>
	public sealed class CustomClientCreateTokenEntry(
		IOpenIddictApplicationManager applicationManager,
		IOpenIddictTokenManager tokenManager) : IOpenIddictClientHandler<OpenIddictClientEvents.GenerateTokenContext>
	{
		private readonly IOpenIddictApplicationManager _applicationManager = applicationManager ??
			throw new ArgumentNullException(nameof(applicationManager));

		private readonly IOpenIddictTokenManager _tokenManager = tokenManager ??
			throw new ArgumentNullException(nameof(tokenManager));

		public async ValueTask HandleAsync(OpenIddictClientEvents.GenerateTokenContext context)
		{
			if (context is null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			var httpRequest = context.Transaction.GetHttpRequest();
			// With no HTTP request both values stay null, and the entry is stored without a
			// session.
			var sessionId = httpRequest?.HttpContext.GetSessionId();

			// Dates and the authorization identifier come from the principal's claims; Subject is
			// always left null for entries created on the client side.
			var descriptor = new OpenIdTokenDescriptor
			{
				AuthorizationId = context.Principal.GetAuthorizationId(),
				CreationDate = context.Principal.GetCreationDate(),
				ExpirationDate = context.Principal.GetExpirationDate(),
				Principal = context.Principal,
				Status = OpenIdConstants.TokenStatuses.Valid,
				Type = context.TokenType,
				Subject = null,
				SessionId = sessionId
			};

			// The client id is read from the authenticated user of the current HTTP request, not
			// from the OpenIddict context; when that user has no client_id claim, the entry is
			// stored without an application.
			var clientId = httpRequest?.HttpContext.User.FindFirstValue(OpenIddictConstants.Claims.ClientId);

			if (!string.IsNullOrEmpty(clientId))
			{
				// A client_id that matches no application throws instead of storing an entry that
				// points at nothing.
				var application = await _applicationManager.FindByClientIdAsync(clientId) ??
					throw new InvalidOperationException(Abstractions.Resources.ID0017);

				descriptor.ApplicationId = await _applicationManager.GetIdAsync(application);
			}

			var token = await _tokenManager.CreateAsync(descriptor) ??
				throw new InvalidOperationException(Abstractions.Resources.ID0019);

			var identifier = await _tokenManager.GetIdAsync(token);
			// Writing the identifier onto the principal lets the generated token carry the
			// identifier of its stored entry.
			context.Principal.SetTokenId(identifier);

			context.Logger.LogTrace(Abstractions.Resources.ID6012, context.TokenType, identifier);
		}
	}

	/// <summary>
	/// Registers the session-aware token entry handler in place of the built-in one; the two
	/// filters copy the built-in conditions, so it runs only when token storage is enabled and an
	/// entry is to be created.
	/// </summary>
	public static OpenIddictClientBuilder AddSessions(this OpenIddictClientBuilder builder)
	{
		builder.RemoveEventHandler(OpenIddictClientHandlers.Protection.CreateTokenEntry.Descriptor);

		builder.AddEventHandler<OpenIddictClientEvents.GenerateTokenContext>(a =>
		{
			a.UseScopedHandler<CustomClientCreateTokenEntry>();
			a.AddFilter<OpenIddictClientHandlerFilters.RequireTokenStorageEnabled>();
			a.AddFilter<OpenIddictClientHandlerFilters.RequireTokenEntryCreated>();
			a.SetOrder(OpenIddictClientHandlers.Protection.CreateTokenEntry.Descriptor.Order);
		});

		return builder;
	}

	/// <summary>
	/// Wraps the client's built-in endpoint URI check. When the current request URI matches one of
	/// the client's configured redirection endpoints, the check is skipped; for any other request
	/// the built-in validation runs unchanged.
	/// </summary>
	public class CustomValidateEndpointUri(IOptions<OpenIddictClientOptions> options) : IOpenIddictClientHandler<OpenIddictClientEvents.ProcessAuthenticationContext>
	{
		private readonly IOptions<OpenIddictClientOptions> _options = options;

		public async ValueTask HandleAsync(OpenIddictClientEvents.ProcessAuthenticationContext context)
		{
			if (context is null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			// Skip the default validation when the request URI matches a registered redirection endpoint.
			if (context.RequestUri is not null && _options.Value.RedirectionEndpointUris.Any(uri =>
			{
				// If the redirection endpoint URI is absolute, ensure it matches
				// the current request URL, whether it uses HTTP or HTTPS.
				if (uri.IsAbsoluteUri)
				{
					// Uri.Equals compares the whole URI apart from fragment and user info, so
					// scheme, host, port and path must all be the same.
					return uri.Equals(context.RequestUri);
				}

				return Uri.TryCreate(
					baseUri: new Uri(context.RequestUri.GetLeftPart(UriPartial.Authority)),
					relativeUri: uri.OriginalString,
					result: out var other) && other.Equals(context.RequestUri);
			}))
			{
				// A match means the callback arrived on a registered redirection endpoint, so the
				// built-in validation is not reached.
				return;
			}

			// Every other request runs the built-in check on a fresh instance, which keeps its
			// original rules for non-redirection URIs.
			await new OpenIddictClientHandlers.ValidateEndpointUri().HandleAsync(context);
		}
	}

	/// <summary>
	/// Registers the redirection-aware endpoint check. A singleton lifetime fits because the
	/// handler holds only IOptions; the filters copy the built-in ones, so it runs only after a
	/// state token principal has been extracted and validated.
	/// </summary>
	public static OpenIddictClientBuilder AllowDifferentRedirection(this OpenIddictClientBuilder builder)
	{
		builder.RemoveEventHandler(OpenIddictClientHandlers.ValidateEndpointUri.Descriptor);
		builder.AddEventHandler<OpenIddictClientEvents.ProcessAuthenticationContext>(a =>
		{
			a.UseSingletonHandler<CustomValidateEndpointUri>();
			a.AddFilter<OpenIddictClientHandlerFilters.RequireStateTokenPrincipal>();
			a.AddFilter<OpenIddictClientHandlerFilters.RequireStateTokenValidated>();
			a.SetOrder(OpenIddictClientHandlers.ValidateEndpointUri.Descriptor.Order);
		});

		return builder;
	}

	/// <summary>
	/// Fills the endpoint URIs of the discovery document. Each endpoint is assigned with ??=, so a
	/// value set by an earlier handler is kept. Relative configured endpoints get the forwarded
	/// prefix and are resolved against a base URI whose scheme and port may come from X-Forwarded-*
	/// headers sent by known proxies.
	/// </summary>
	public sealed class CustomAttachEndpoints : IOpenIddictServerHandler<OpenIddictServerEvents.HandleConfigurationRequestContext>
	{
		public static OpenIddictServerHandlerDescriptor Descriptor { get; } = OpenIddictServerHandlerDescriptor.CreateBuilder<OpenIddictServerEvents.HandleConfigurationRequestContext>()
			.UseSingletonHandler<OpenIddictServerHandlers.Discovery.AttachEndpoints>()
			.SetOrder(OpenIddictServerHandlers.Discovery.AttachIssuer.Descriptor.Order + 1000)
			.SetType(OpenIddictServerHandlerType.BuiltIn)
			.Build();

		public ValueTask HandleAsync(OpenIddictServerEvents.HandleConfigurationRequestContext context)
		{
			ArgumentNullException.ThrowIfNull(context);

			var request = context.Transaction.GetHttpRequest();
			// An empty prefix makes PrependPrefix return each URI unchanged, which is the result
			// whenever no trusted prefix header is present.
			var prefix = string.Empty;

			// The X-Forwarded-* headers are only honoured when the request comes from a known proxy
			// (ForwardedHeadersOptions.KnownProxies/KnownIPNetworks); any other caller's are ignored.
			var proxy = request is not null && IsKnownProxy(request.HttpContext);

			// Each header value is reduced to no leading slash and one trailing slash, and the
			// values are then joined. Example: values "/api" and "v1/" become "api/" and "v1/",
			// giving "api/v1/"; empty values add nothing.
			if (request is not null && proxy && request.Headers.TryGetValue("X-Forwarded-Prefix", out var prefixes))
			{
				prefix = string.Join("", prefixes.Select(v =>
				{
					var value = v.ToString();
					if (string.IsNullOrEmpty(value)) { return value; }
					// Only one leading slash is removed, so "//api" becomes "/api/".
					if (value.StartsWith('/')) { value = value[1..]; }
					if (!value.EndsWith('/')) { value += "/"; }
					return value;
				}));
			}

			var baseUri = context.BaseUri;
			// The first forwarded proto value wins for a known proxy; otherwise the request's own
			// scheme is used, and "https" applies only when there is no request at all.
			var scheme = request is not null && proxy && request.Headers.TryGetValue("X-Forwarded-Proto", out var scheme2) ? scheme2.First() : (request?.Scheme ?? "https");
			var port = request is not null && proxy && request.Headers.TryGetValue("X-Forwarded-Port", out var port2) ? Convert.ToInt32(port2.First()) : (baseUri?.Port ?? (scheme == "http" ? 80 : 443));

			if (baseUri is not null)
			{
				// UriBuilder keeps the host and path of the base URI and swaps only scheme and
				// port; a null base URI is passed on to CreateAbsoluteUri as null.
				baseUri = new UriBuilder(baseUri) { Scheme = scheme, Port = port }.Uri;
			}

			// Only the first configured URI of each endpoint type is advertised in the document.
			var authorizationEndpointUri = context.Options.AuthorizationEndpointUris.FirstOrDefault();

			// An absolute authorization endpoint is advertised as configured, with no prefix and
			// no base URI; only a relative or missing one is prefixed and resolved.
			if (authorizationEndpointUri is null || !authorizationEndpointUri.IsAbsoluteUri)
			{
				context.AuthorizationEndpoint ??= OpenIdHelpers.CreateAbsoluteUri(baseUri, PrependPrefix(
					authorizationEndpointUri, prefix));
			}

			else
			{
				context.AuthorizationEndpoint ??= authorizationEndpointUri;
			}

			// With no device authorization endpoint configured, FirstOrDefault gives null,
			// PrependPrefix passes that null on, and CreateAbsoluteUri decides the result.
			context.DeviceAuthorizationEndpoint ??= OpenIdHelpers.CreateAbsoluteUri(baseUri, PrependPrefix(
				context.Options.DeviceAuthorizationEndpointUris.FirstOrDefault(), prefix));

			// The end-session endpoint follows the same absolute-or-relative rule as the
			// authorization endpoint above.
			var endSessionEndpointUri = context.Options.EndSessionEndpointUris.FirstOrDefault();

			if (endSessionEndpointUri is null || !endSessionEndpointUri.IsAbsoluteUri)
			{
				context.EndSessionEndpoint ??= OpenIdHelpers.CreateAbsoluteUri(baseUri, PrependPrefix(
				endSessionEndpointUri, prefix));
			}

			else
			{
				context.EndSessionEndpoint ??= endSessionEndpointUri;
			}

			// Introspection, key set, pushed authorization, revocation, token and user info
			// endpoints all go through PrependPrefix and CreateAbsoluteUri, with no absolute-URI
			// shortcut.
			context.IntrospectionEndpoint ??= OpenIdHelpers.CreateAbsoluteUri(baseUri, PrependPrefix(
				context.Options.IntrospectionEndpointUris.FirstOrDefault(), prefix));

			context.JsonWebKeySetEndpoint ??= OpenIdHelpers.CreateAbsoluteUri(baseUri, PrependPrefix(
				context.Options.JsonWebKeySetEndpointUris.FirstOrDefault(), prefix));

			context.PushedAuthorizationEndpoint ??= OpenIdHelpers.CreateAbsoluteUri(baseUri,
				PrependPrefix(context.Options.PushedAuthorizationEndpointUris.FirstOrDefault(), prefix));

			context.RevocationEndpoint ??= OpenIdHelpers.CreateAbsoluteUri(baseUri, PrependPrefix(
				context.Options.RevocationEndpointUris.FirstOrDefault(), prefix));

			context.TokenEndpoint ??= OpenIdHelpers.CreateAbsoluteUri(baseUri, PrependPrefix(
				context.Options.TokenEndpointUris.FirstOrDefault(), prefix));

			context.UserInfoEndpoint ??= OpenIdHelpers.CreateAbsoluteUri(baseUri, PrependPrefix(
				context.Options.UserInfoEndpointUris.FirstOrDefault(), prefix));

			// All the work is synchronous, so a completed task is returned.
			return ValueTask.CompletedTask;
		}

		private static bool IsKnownProxy(HttpContext httpContext)
		{
			var address = httpContext.Connection.RemoteIpAddress;
			if (address is null) { return false; }
			if (address.IsIPv4MappedToIPv6) { address = address.MapToIPv4(); }

			// ForwardedHeadersOptions is read from the request's services on each call, so the
			// proxy lists configured for the forwarded headers middleware are the same lists used
			// here.
			var options = httpContext.RequestServices.GetRequiredService<IOptions<ForwardedHeadersOptions>>().Value;
			return options.KnownProxies.Contains(address) || options.KnownIPNetworks.Any(network => network.Contains(address));
		}

		/// <summary>
		/// Puts the prefix in front of a URI. Example: prefix "api/" and "/oidc/token" give the
		/// relative URI "api/oidc/token", which is then resolved against the base URI. A null URI
		/// stays null, and an empty prefix returns the URI untouched.
		/// </summary>
		private Uri PrependPrefix(Uri uri, string prefix)
		{
			if (uri is null) { return null!; }
			if (string.IsNullOrEmpty(prefix)) { return uri; }
			var location = uri.ToString();
			if (location.StartsWith('/')) { location = location[1..]; }
			return new Uri(prefix + location, UriKind.Relative);
		}
	}

	/// <summary>
	/// Generic local error writer for OpenIddict server events. It serializes the transaction's
	/// response message as indented JSON, sends it with status 200 and an explicit content length,
	/// and marks the request handled. AddJsonErrors registers it for the authorization, end-session
	/// and device authorization responses.
	/// </summary>
	public sealed class CustomProcessLocalErrorResponse<TContext> : IOpenIddictServerHandler<TContext>
		where TContext : OpenIddictServerEvents.BaseRequestContext
	{
		/// <summary>
		/// The descriptor copies the built-in handler's order; AddJsonErrors reads only that Order
		/// from it when it registers the handler.
		/// </summary>
		public static OpenIddictServerHandlerDescriptor Descriptor { get; } = OpenIddictServerHandlerDescriptor.CreateBuilder<TContext>()
			 .AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>()
			 .UseSingletonHandler<CustomProcessLocalErrorResponse<TContext>>()
			 .SetOrder(OpenIddictServerAspNetCoreHandlers.ProcessLocalErrorResponse<TContext>.Descriptor.Order)
			 .SetType(OpenIddictServerHandlerType.BuiltIn)
			 .Build();

		public CustomProcessLocalErrorResponse(IOptionsMonitor<OpenIddictServerAspNetCoreOptions> options)
		{
			_options = options ?? throw new ArgumentNullException(nameof(options));
		}

		private readonly IOptionsMonitor<OpenIddictServerAspNetCoreOptions> _options;

		public async ValueTask HandleAsync(TContext context)
		{
			if (context is null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			var response = context.Transaction.GetHttpRequest()?.HttpContext.Response ??
				throw new InvalidOperationException(global::OpenIddict.Abstractions.OpenIddictResources.GetResourceString("ID0114"));

			// Error responses only need to be handled if a message was returned.
			if (context.Transaction.Response is not { } message)
			{
				// Without a response message nothing is written, and later handlers of the event
				// still run.
				return;
			}

			context.Logger.LogInformation(6142, global::OpenIddict.Abstractions.OpenIddictResources.GetResourceString("ID6142"), message);

			// The status is 200 even though the body holds an error message, so callers have to
			// read the error from the JSON itself.
			response.StatusCode = (int)System.Net.HttpStatusCode.OK;

			// Serializing into memory first gives the exact body length, so Content-Length can be
			// set before any byte is sent.
			using var stream = new MemoryStream();
			using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
			{
				Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
				Indented = true
			}))
			{
				// Disposing the writer at the end of this block flushes it, so stream.Length below
				// counts the whole body.
				message.WriteTo(writer);
			}

			response.ContentLength = stream.Length;
			response.ContentType = "application/json;charset=UTF-8";

			// Writing left the stream positioned at its end; without this rewind CopyToAsync would
			// copy nothing.
			stream.Seek(offset: 0L, SeekOrigin.Begin);
			await stream.CopyToAsync(
				destination: response.Body,
				bufferSize: 4096,
				cancellationToken: context.CancellationToken);

			// Marking the request as handled stops OpenIddict from writing its own response after
			// this body.
			context.HandleRequest();
		}
	}

	/// <summary>
	/// Replaces the built-in discovery endpoint handler with CustomAttachEndpoints at the same
	/// order; a singleton lifetime fits because that handler keeps no fields.
	/// </summary>
	public static OpenIddictServerBuilder ForwardedPrefixInConfiguration(this OpenIddictServerBuilder builder)
	{
		builder.RemoveEventHandler(OpenIddictServerHandlers.Discovery.AttachEndpoints.Descriptor);

		builder.AddEventHandler<OpenIddictServerEvents.HandleConfigurationRequestContext>(a =>
		{
			a.UseSingletonHandler<CustomAttachEndpoints>();
			a.SetOrder(OpenIddictServerHandlers.Discovery.AttachEndpoints.Descriptor.Order);
		});

		return builder;
	}
	/// <summary>
	/// Server-side counterpart of the client AddJsonHandlers. It lets the token and authorization
	/// endpoints read JSON POST bodies, and each replacement keeps the order and the
	/// RequireHttpRequest filter of the built-in extractor it removes.
	/// </summary>
	public static OpenIddictServerBuilder AddJsonHandlers(this OpenIddictServerBuilder builder)
	{
		builder.RemoveEventHandler(OpenIddictServerAspNetCoreHandlers.ExtractPostRequest<OpenIddictServerEvents.ExtractTokenRequestContext>.Descriptor);

		builder.AddEventHandler<OpenIddictServerEvents.ExtractTokenRequestContext>(a =>
		{
			a.UseInlineHandler(async static context =>
			{
				var request = context.Transaction.GetHttpRequest() ?? throw new InvalidOperationException();
				// Only the content type decides the path; a token request that is not JSON, GET
				// included, goes to the built-in POST extractor and is handled by its own rules.
				if (HttpMethods.IsPost(request.Method) && !string.IsNullOrEmpty(request.ContentType) && request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
				{
					request.EnableBuffering();

					try
					{
						// For a JSON request the deserialized body becomes the whole token
						// request; the form fields the built-in extractor would read are not
						// consulted.
						context.Request = await request.ReadFromJsonAsync<OpenIddictRequest>() ?? new OpenIddictRequest();
					}
					finally
					{
						request!.Body.Position = 0L;
					}
				}

				else
				{
					await new OpenIddictServerAspNetCoreHandlers.ExtractPostRequest<OpenIddictServerEvents.ExtractTokenRequestContext>().HandleAsync(context);
				}
			});

			a.AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>();
			a.SetOrder(OpenIddictServerAspNetCoreHandlers.ExtractPostRequest<OpenIddictServerEvents.ExtractTokenRequestContext>.Descriptor.Order);
		});

		// The authorization endpoint is swapped the same way, except that its fallback is the
		// GET-or-POST extractor, so query-string authorization requests keep working.
		builder.RemoveEventHandler(OpenIddictServerAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictServerEvents.ExtractAuthorizationRequestContext>.Descriptor);
		builder.AddEventHandler<OpenIddictServerEvents.ExtractAuthorizationRequestContext>(o =>
		{
			o.UseInlineHandler(async static context =>
			{
				var request = context.Transaction.GetHttpRequest() ?? throw new InvalidOperationException();

				if (HttpMethods.IsPost(request.Method) && !string.IsNullOrEmpty(request.ContentType) && request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
				{
					request.EnableBuffering();

					try
					{
						context.Request = await request.ReadFromJsonAsync<OpenIddictRequest>() ?? new OpenIddictRequest();
					}
					finally
					{
						request!.Body.Position = 0L;
					}
				}

				else
				{
					await new OpenIddictServerAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictServerEvents.ExtractAuthorizationRequestContext>().HandleAsync(context);
				}
			});

			o.AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>();
			o.SetOrder(OpenIddictServerAspNetCoreHandlers.ExtractGetOrPostRequest<OpenIddictServerEvents.ExtractAuthorizationRequestContext>.Descriptor.Order);
		});

		return builder;
	}
	/// <summary>
	/// Routes local errors of three server response events through CustomProcessLocalErrorResponse.
	/// For each event the built-in writer is removed and the JSON writer is added at the built-in
	/// order, so the two never both run.
	/// </summary>
	public static OpenIddictServerBuilder AddJsonErrors(this OpenIddictServerBuilder builder)
	{
		builder.RemoveEventHandler(OpenIddictServerAspNetCoreHandlers.ProcessLocalErrorResponse<OpenIddictServerEvents.ApplyAuthorizationResponseContext>.Descriptor);

		builder.AddEventHandler<OpenIddictServerEvents.ApplyAuthorizationResponseContext>(a =>
		{
			a.UseScopedHandler<CustomProcessLocalErrorResponse<OpenIddictServerEvents.ApplyAuthorizationResponseContext>>();
			a.AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>();
			a.SetOrder(CustomProcessLocalErrorResponse<OpenIddictServerEvents.ApplyAuthorizationResponseContext>.Descriptor.Order);
		});

		builder.RemoveEventHandler(OpenIddictServerAspNetCoreHandlers.ProcessLocalErrorResponse<OpenIddictServerEvents.ApplyEndSessionResponseContext>.Descriptor);

		builder.AddEventHandler<OpenIddictServerEvents.ApplyEndSessionResponseContext>(b =>
		{
			b.UseScopedHandler<CustomProcessLocalErrorResponse<OpenIddictServerEvents.ApplyEndSessionResponseContext>>();
			b.AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>();
			b.SetOrder(CustomProcessLocalErrorResponse<OpenIddictServerEvents.ApplyEndSessionResponseContext>.Descriptor.Order);
		});

		builder.RemoveEventHandler(OpenIddictServerAspNetCoreHandlers.ProcessLocalErrorResponse<OpenIddictServerEvents.ApplyDeviceAuthorizationResponseContext>.Descriptor);

		builder.AddEventHandler<OpenIddictServerEvents.ApplyDeviceAuthorizationResponseContext>(c =>
		{
			c.UseScopedHandler<CustomProcessLocalErrorResponse<OpenIddictServerEvents.ApplyDeviceAuthorizationResponseContext>>();
			c.AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>();
			c.SetOrder(CustomProcessLocalErrorResponse<OpenIddictServerEvents.ApplyDeviceAuthorizationResponseContext>.Descriptor.Order);
		});

		return builder;
	}

	/// <summary>
	/// Settings for ConvertRedirectsToJson. Paths maps an exact request path to the factory that
	/// builds its JSON body; the dictionary uses the default comparer, so "/Login" and "/login" are
	/// separate keys. The default serializer writes camelCase names and drops null properties.
	/// </summary>
	public class RedirectionOptions
	{
		public Dictionary<string, PathDelegate> Paths { get; } = [];

		public JsonSerializerOptions JsonSerializerOptions { get; set; } = new()
		{
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase
		};

		public void AddPath(string path, PathDelegate handler)
		{
			// Dictionary.Add throws an ArgumentException when the same path is added twice.
			Paths.Add(path, handler);
		}
	}

	/// <summary>
	/// Server-side replacement for query-mode authorization responses: instead of redirecting to
	/// the client, it answers 200 with JSON carrying the redirect URI with the response parameters,
	/// such as code and state, appended.
	/// </summary>
	public sealed class CustomProcessQueryResponse(IOptions<JsonSerializerOptions> options) : IOpenIddictServerHandler<OpenIddictServerEvents.ApplyAuthorizationResponseContext>
	{
		private readonly IOptions<JsonSerializerOptions> _options = options;

		public async ValueTask HandleAsync(OpenIddictServerEvents.ApplyAuthorizationResponseContext context)
		{
			if (context is null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			var response = context.Transaction.GetHttpRequest()?.HttpContext.Response ??
				throw new InvalidOperationException(Abstractions.Resources.ID0114);

			// Only query-mode responses with a non-empty redirect URI are handled here; fragment,
			// form_post or missing redirects return at once so later handlers of the event can
			// process them.
			if (string.IsNullOrEmpty(context.RedirectUri) || !string.Equals(context.ResponseMode, OpenIddictConstants.ResponseModes.Query, StringComparison.Ordinal))
			{
				return;
			}

			context.Logger.LogInformation(Abstractions.Resources.ID6148, context.RedirectUri, context.Response);

			var uri = QueryHelpers.AddQueryString(
				uri: context.RedirectUri,
				queryString: [.. from parameter in context.Response.GetParameters()
							   let values = (ImmutableArray<string>?)parameter.Value
							   where values.HasValue
							   from value in values.GetValueOrDefault()
							   where !string.IsNullOrEmpty(value)
							   select new KeyValuePair<string, string>(parameter.Key, value)]);

			response.StatusCode = (int)System.Net.HttpStatusCode.OK;

			var jsonData = JsonSerializer.Serialize(RedirectionResponse.Create(
				uri: uri.ToString()), _options.Value);

			response.Headers.Append("Content-Type", "application/json");
			await response.WriteAsync(jsonData);

			// Marking the request as handled keeps any later handler from redirecting as well.
			context.HandleRequest();
		}
	}

	/// <summary>
	/// Swaps the server's built-in ProcessQueryResponse for the JSON variant at the same order and
	/// with the same HTTP request filter.
	/// </summary>
	public static OpenIddictServerBuilder HandleAuthorizationRedirections(this OpenIddictServerBuilder builder)
	{
		builder.RemoveEventHandler(OpenIddictServerAspNetCoreHandlers.Authentication.ProcessQueryResponse.Descriptor);

		builder.AddEventHandler<OpenIddictServerEvents.ApplyAuthorizationResponseContext>(a =>
		{
			a.UseScopedHandler<CustomProcessQueryResponse>();
			a.AddFilter<OpenIddictServerAspNetCoreHandlerFilters.RequireHttpRequest>();
			a.SetOrder(OpenIddictServerAspNetCoreHandlers.Authentication.ProcessQueryResponse.Descriptor.Order);
		});

		return builder;
	}

	/// <summary>
	/// The options are built fresh for each call; with no setup action Paths stays empty and the
	/// middleware never changes a response.
	/// </summary>
	public static IApplicationBuilder ConvertRedirectsToJson(this IApplicationBuilder builder, Action<RedirectionOptions>? setupAction = null)
	{
		var options = new RedirectionOptions();

		setupAction?.Invoke(options);

		return ConvertRedirectsToJson(builder, options);
	}

	/// <summary>
	/// Adds middleware that hooks every response before it starts. The middleware has to sit
	/// earlier in the pipeline than whatever issues the redirects, because the hook is registered
	/// before next runs.
	/// </summary>
	private static IApplicationBuilder ConvertRedirectsToJson(this IApplicationBuilder builder, RedirectionOptions options)
	{
		return builder.Use((context, next) =>
		{
			// OnStarting runs just before headers are sent, the last point at which the status can
			// still change; the context is passed as state rather than captured.
			context.Response.OnStarting(
				state =>
				{
					var context = (HttpContext)state;

					// Only 302 responses that carry a Location header are touched; 301, 303 and
					// 307 pass through unchanged.
					if (context.Response.StatusCode == StatusCodes.Status302Found && context.Response.Headers.TryGetValue("Location", out var redirectUrl))
					{
						// The lookup uses the path of the incoming request, not the Location
						// target, and Path excludes PathBase, so keys must be written without the
						// base path.
						if (context.Request.Path.HasValue && options.Paths.TryGetValue(context.Request.Path.Value, out var path))
						{
							// The status becomes 200 while the Location header stays on the
							// response.
							context.Response.StatusCode = StatusCodes.Status200OK;
							// Multiple Location values are joined by StringValues.ToString with
							// commas before they reach the delegate.
							var jsonData = JsonSerializer.Serialize(path(redirectUrl.ToString()), options.JsonSerializerOptions);
							context.Response.Headers.Append("Content-Type", "application/json");
							return context.Response.WriteAsync(jsonData);
						}
					}

					// Every other response leaves the hook without any change.
					return Task.CompletedTask;
				}, context);

			// next runs after the hook is registered, so responses produced further down the
			// pipeline all pass through it.
			return next(context);
		});
	}

	/// <summary>
	/// Replaces two server handlers with session-aware ones: token entry creation and ad-hoc
	/// authorization attachment. Both copy the built-in filters, so they run only when degraded
	/// mode is off and the matching storage is enabled.
	/// </summary>
	public static OpenIddictServerBuilder AddSessions(this OpenIddictServerBuilder builder)
	{
		builder.RemoveEventHandler(OpenIddictServerHandlers.Protection.CreateTokenEntry.Descriptor);

		builder.AddEventHandler<OpenIddictServerEvents.GenerateTokenContext>(a =>
		{
			a.UseScopedHandler<CustomServerCreateTokenEntry>();
			a.AddFilter<OpenIddictServerHandlerFilters.RequireDegradedModeDisabled>();
			a.AddFilter<OpenIddictServerHandlerFilters.RequireTokenStorageEnabled>();
			a.AddFilter<OpenIddictServerHandlerFilters.RequireTokenEntryCreated>();
			a.SetOrder(OpenIddictServerHandlers.Protection.CreateTokenEntry.Descriptor.Order);
		});

		builder.RemoveEventHandler(OpenIddictServerHandlers.AttachAuthorization.Descriptor);

		builder.AddEventHandler<OpenIddictServerEvents.ProcessSignInContext>(b =>
		{
			b.UseScopedHandler<CustomAttachAuthorization>();
			b.AddFilter<OpenIddictServerHandlerFilters.RequireDegradedModeDisabled>();
			b.AddFilter<OpenIddictServerHandlerFilters.RequireAuthorizationStorageEnabled>();
			b.SetOrder(OpenIddictServerHandlers.AttachAuthorization.Descriptor.Order);
		});

		return builder;
	}

	/// <summary>
	/// Input for AddOpenIdCore. With its defaults every standard flow and the personated grant are
	/// enabled on both server and client, Quartz jobs and data protection are on, endpoints live
	/// under /oidc and /.well-known, and null certificates mean development certificates.
	/// </summary>
	public class OpenIdOptions
	{
		#region Properties

		public bool DisableQuartzJobs { get; set; } = false;

		public Uri? Issuer { get; set; } = null;

		public bool DisableServerPasswordFlow { get; set; } = false;

		public bool DisableServerClientCredentialsFlow { get; set; } = false;

		/// <summary>
		/// Left false, this enables the custom "personated_client_credentials" grant on the server.
		/// </summary>
		public bool DisableServerPersonatedClientCredentialsFlow { get; set; }

		public bool DisableServerAuthorizationCodeFlow { get; set; } = false;

		public bool DisableServerRefreshTokenFlow { get; set; } = false;

		public bool DisableClientPasswordFlow { get; set; } = false;

		public bool DisableClientClientCredentialsFlow { get; set; } = false;

		public bool DisableClientPersonatedClientCredentialsFlow { get; set; }

		public bool DisableClientAuthorizationCodeFlow { get; set; } = false;

		public bool DisableClientRefreshTokenFlow { get; set; } = false;

		/// <summary>
		/// An endpoint list made empty makes AddOpenIdCore skip that endpoint type entirely; the
		/// internal setters leave the Set methods as the way to replace a list from outside this
		/// assembly.
		/// </summary>
		public IList<string> TokenEndpointUris { get; internal set; } = ["/oidc/token"];

		public IList<string> TokenIntrospectionEndpointUris { get; internal set; } = ["/oidc/token/introspect"];

		public IList<string> RevocationEndpointUris { get; internal set; } = ["/oidc/token/revoke"];

		public IList<string> AuthorizationEndpointUris { get; internal set; } = ["/oidc/authorize"];

		public IList<string> UserInfoEndpointUris { get; internal set; } = ["/oidc/userinfo"];

		/// <summary>
		/// "{provider}" is expanded once per client registration in AddOpenIdCore; a URI without
		/// the placeholder is used as it stands.
		/// </summary>
		public IList<string> RedirectionEndpointUris { get; internal set; } = ["/oidc/login/{provider}/callback"];

		public IList<string> EndSessionEndpointUris { get; internal set; } = ["/oidc/logout"];

		public IList<string> ConfigrationEndpointUris { get; internal set; } = ["/.well-known/openid-configuration"];

		public IList<string> JsonWebKeySetEndpointUris { get; internal set; } = ["/.well-known/jwks"];

		/// <summary>
		/// These lifetimes are passed to the server and client setters as they are, null included.
		/// </summary>
		public TimeSpan? AuthorizationCodeLifetime { get; set; } = TimeSpan.FromMinutes(5);

		public TimeSpan? RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);

		public TimeSpan? AccesstokenLifetime { get; set; } = TimeSpan.FromMinutes(15);

		public TimeSpan? StateTokenLifetime { get; set; } = TimeSpan.FromMinutes(5);

		/// <summary>
		/// With no registrations the client authorization code flow is not enabled, and
		/// "{provider}" templates expand to no URIs.
		/// </summary>
		public OpenIddictClientRegistration[] ClientRegistrations { get; internal set; } = [];

		/// <summary>
		/// Each certificate left null makes both server and client fall back to a development
		/// certificate.
		/// </summary>
		public X509Certificate2? EncryptionCertificate { get; set; } = null;

		public X509Certificate2? SigningCertificate { get; set; } = null;

		/// <summary>
		/// The Quartz lifespans and refire count are copied into the Quartz configuration only when
		/// DisableQuartzJobs is false.
		/// </summary>
		public TimeSpan QuartzMinimumAuthorizationLifespan { get; set; } = TimeSpan.FromMinutes(5);

		public TimeSpan QuartzMinimumTokenLifespan { get; set; } = TimeSpan.FromMinutes(5);

		public int QuartzMaximumRefireCount { get; set; } = 3;

		public TimeSpan QuartzMinimumSessionLifespan { get; set; } = TimeSpan.FromMinutes(5);

		public bool DisableAccessTokensEncryption { get; set; } = false;

		public bool DisableDataProtection { get; set; } = false;

		/// <summary>
		/// Turns on reference access and refresh tokens on the server and token entry validation on
		/// the validation side.
		/// </summary>
		public bool EnableTokenEntryValidation { get; set; }

		public bool EnableAuthorizationEntryValidation { get; set; }

		/// <summary>
		/// When true, both the server and the client ASP.NET Core integrations drop their transport
		/// security requirement.
		/// </summary>
		public bool DisableTransportSecurityRequirement { get; set; } = false;

		#endregion

		#region Methods

		/// <summary>
		/// Each setter stores the params array itself as the list; an array is fixed-size, so a
		/// later Add on that list throws NotSupportedException. Calling with no arguments empties
		/// the list, which disables that endpoint type.
		/// </summary>
		public OpenIdOptions SetTokenEndpoints(params string[] uris)
		{
			TokenEndpointUris = uris;
			return this;
		}

		public OpenIdOptions SetTokenIntrospectionEndpoints(params string[] uris)
		{
			TokenIntrospectionEndpointUris = uris;
			return this;
		}

		public OpenIdOptions SetRevocationEndpoints(params string[] uris)
		{
			RevocationEndpointUris = uris;
			return this;
		}

		public OpenIdOptions SetAuthorizationEndpoints(params string[] uris)
		{
			AuthorizationEndpointUris = uris;
			return this;
		}

		public OpenIdOptions SetUserInfoEndpoints(params string[] uris)
		{
			UserInfoEndpointUris = uris;
			return this;
		}

		public OpenIdOptions SetEndSessionEndpoints(params string[] uris)
		{
			EndSessionEndpointUris = uris;
			return this;
		}

		public OpenIdOptions SetJsonWebKeySetEndpoints(params string[] uris)
		{
			JsonWebKeySetEndpointUris = uris;
			return this;
		}

		/// <summary>
		/// Assigns ConfigrationEndpointUris, the list AddOpenIdCore passes to
		/// SetConfigurationEndpointUris.
		/// </summary>
		public OpenIdOptions SetConfigurationEndpoints(params string[] uris)
		{
			ConfigrationEndpointUris = uris;
			return this;
		}

		public OpenIdOptions SetRedirectionEndpoints(params string[] uris)
		{
			RedirectionEndpointUris = uris;
			return this;
		}

		/// <summary>
		/// Replaces the registrations, which drive client flow enabling, redirection URI expansion
		/// and provider registration in AddOpenIdCore.
		/// </summary>
		public OpenIdOptions SetClientRegistrations(params OpenIddictClientRegistration[] providers)
		{
			ClientRegistrations = providers;
			return this;
		}

		#endregion
	}

	/// <summary>
	/// Tags, prefix and enable flags for API endpoints; instances are configured through
	/// ConfigureOpenIdApiEndpoints.
	/// </summary>
	public class OpenIdEndpointOptions
	{
		#region Properties

		public string? Tag { get; set; }

		public string ApplicationsTag { get; set; }

		public string SessionsTag { get; set; }

		public string AuthorizationsTag { get; set; }

		public string? Prefix { get; set; }

		public IList<string> OwnedProviderNames { get; set; } = [];

		public bool DisableToken { get; set; } = false;

		public bool DisableAuthorize { get; set; } = false;

		public bool DisableLogout { get; set; } = false;

		public bool DisableUserInfo { get; set; } = false;

		public bool DisableBackchannelLogout { get; set; } = false;

		public bool DisableProviders { get; set; } = false;

		public bool DisableOauthLogin { get; set; } = false;

		public bool DisableOauthLoginCallback { get; set; } = false;

		public bool DisableApplicationManagement { get; set; } = false;

		public bool DisableAuthorizationManagement { get; set; } = false;

		public bool DisableSessionManagement { get; set; } = false;

		#endregion
	}

	/// <summary>
	/// Server-side replacement for token entry creation. The session id comes from the principal's
	/// sid claim, device codes start Inactive, device and user codes carry no subject, and the
	/// application is found from the context's client id; the stored entry's identifier is then
	/// written onto the principal.
	/// </summary>
	public sealed class CustomServerCreateTokenEntry : IOpenIddictServerHandler<OpenIddictServerEvents.GenerateTokenContext>
	{
		private readonly IOpenIddictApplicationManager _applicationManager;
		private readonly IOpenIddictTokenManager _tokenManager;

		public CustomServerCreateTokenEntry(
			IOpenIddictApplicationManager applicationManager,
			IOpenIddictTokenManager tokenManager)
		{
			_applicationManager = applicationManager ?? throw new ArgumentNullException(nameof(applicationManager));
			_tokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
		}

		public async ValueTask HandleAsync(OpenIddictServerEvents.GenerateTokenContext context)
		{
			if (context is null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			// A principal without a sid claim yields null, and the entry is stored without a
			// session.
			var sid = context.Principal.FindFirstValue(Modelos.Dominio.OpenIdConstants.Claims.Sid);

			var descriptor = new OpenIdTokenDescriptor
			{
				AuthorizationId = context.Principal.GetAuthorizationId(),
				CreationDate = context.Principal.GetCreationDate(),
				ExpirationDate = context.Principal.GetExpirationDate(),
				Principal = context.Principal,
				Type = context.TokenType,
				SessionId = sid
			};

			// Example: a device code is stored Inactive, while access tokens, refresh tokens and
			// every other type are stored Valid.
			descriptor.Status = string.Equals(context.TokenType, OpenIddictConstants.TokenTypeIdentifiers.Private.DeviceCode, StringComparison.Ordinal) ?
				OpenIdConstants.TokenStatuses.Inactive :
				Modelos.Dominio.OpenIdConstants.TokenStatuses.Valid;

			// Device and user codes get a null subject, and every other type takes the principal's
			// sub claim; the null-forgiving operator does not stop a missing claim from storing
			// null.
			descriptor.Subject = string.Equals(context.TokenType, OpenIddictConstants.TokenTypeIdentifiers.Private.DeviceCode, StringComparison.Ordinal) ||
				string.Equals(context.TokenType, OpenIddictConstants.TokenTypeIdentifiers.Private.UserCode, StringComparison.Ordinal) ?
				null :
				context.Principal.GetClaim(OpenIddictConstants.Claims.Subject)!;

			// Unlike the client variant, the client id here comes from the OpenIddict context, not
			// from the HTTP user.
			if (!string.IsNullOrEmpty(context.ClientId))
			{
				var application = await _applicationManager.FindByClientIdAsync(context.ClientId) ??
					throw new InvalidOperationException(Abstractions.Resources.ID0017);

				descriptor.ApplicationId = await _applicationManager.GetIdAsync(application);
			}

			var token = await _tokenManager.CreateAsync(descriptor) ??
				throw new InvalidOperationException(Abstractions.Resources.ID0019);

			var identifier = await _tokenManager.GetIdAsync(token);
			// The identifier on the principal ties the generated token to its stored entry.
			context.Principal.SetTokenId(identifier);

			context.Logger.LogTrace(Abstractions.Resources.ID6012, context.TokenType, identifier);
		}
	}

	/// <summary>
	/// Server-side replacement for ad-hoc authorization creation. It creates an authorization
	/// holding subject, scopes, application and sid-based session id, then attaches its identifier
	/// to the principal so tokens issued in the same sign-in share it.
	/// </summary>
	public sealed class CustomAttachAuthorization : IOpenIddictServerHandler<OpenIddictServerEvents.ProcessSignInContext>
	{
		private readonly IOpenIddictApplicationManager _applicationManager;
		private readonly Abstractions.Managers.IOpenIdAuthorizationManager _authorizationManager;

		/// <summary>
		/// Building the handler without its dependencies throws, so only the dependency-injected
		/// constructor produces a usable instance.
		/// </summary>
		public CustomAttachAuthorization() => throw new InvalidOperationException(Abstractions.Resources.ID0016);

		public CustomAttachAuthorization(
			IOpenIddictApplicationManager applicationManager, Abstractions.Managers.IOpenIdAuthorizationManager authorizationManager)
		{
			_applicationManager = applicationManager ?? throw new ArgumentNullException(nameof(applicationManager));
			_authorizationManager = authorizationManager ?? throw new ArgumentNullException(nameof(authorizationManager));
		}

		public async ValueTask HandleAsync(OpenIddictServerEvents.ProcessSignInContext context)
		{
			if (context is null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			// No authorization is needed if no authorization code,
			// device code or refresh token is returned.
			if (!context.GenerateAuthorizationCode && !context.GenerateDeviceCode && !context.GenerateRefreshToken)
			{
				return;
			}

			// If an authorization was previously attached, don't overwrite it.
			if (!string.IsNullOrEmpty(context.Principal.GetAuthorizationId()))
			{
				return;
			}

			// A null sid leaves the authorization without a session.
			var sid = context.Principal.FindFirstValue(Modelos.Dominio.OpenIdConstants.Claims.Sid);

			// The creation date is taken from the clock here, while token entries take theirs from
			// the principal's claims.
			var descriptor = new OpenIdAuthorizationDescriptor
			{
				CreationDate = DateTimeOffset.UtcNow,
				Principal = context.Principal,
				Status = OpenIdConstants.AuthorizationStatuses.Valid,
				Subject = context.Principal.GetClaim(OpenIddictConstants.Claims.Subject)!,
				Type = OpenIdConstants.AuthorizationTypes.AdHoc,
				SessionId = sid
			};

			// Scopes are merged with UnionWith, so duplicates collapse: "openid profile openid"
			// ends up as two entries.
			descriptor.Scopes.UnionWith(context.Principal.GetScopes());

			// The client id comes from the request; without one, no application is linked and the
			// log line below uses the message without a client.
			if (!string.IsNullOrEmpty(context.Request.ClientId))
			{
				var application = await _applicationManager.FindByClientIdAsync(context.Request.ClientId) ??
					throw new InvalidOperationException(Abstractions.Resources.ID0017);

				descriptor.ApplicationId = await _applicationManager.GetIdAsync(application);
			}

			var authorization = await _authorizationManager.CreateAsync(descriptor) ??
				throw new InvalidOperationException(Abstractions.Resources.ID0018);

			// The identifier is read back from the stored authorization, so it is the value the
			// store assigned.
			var identifier = await _authorizationManager.GetIdAsync(authorization);

			// Log a different message depending on whether the client is known.
			if (string.IsNullOrEmpty(context.Request.ClientId))
			{
				context.Logger.LogInformation(Abstractions.Resources.ID6007, identifier);
			}

			else
			{
				context.Logger.LogInformation(Abstractions.Resources.ID6008, context.Request.ClientId, identifier);
			}

			// Attach the unique identifier of the ad-hoc authorization to the context principal.
			context.Principal.SetAuthorizationId(identifier);
		}
	}

	/// <summary>
	/// Wraps the built-in token response handler for sign-ins. When the sign-in happens on one of
	/// the client's redirection endpoints, the built-in token response is skipped; any other
	/// sign-in gets the normal token response.
	/// </summary>
	public class CustomApplyTokenResponse : IOpenIddictServerHandler<OpenIddictServerEvents.ProcessSignInContext>
	{
		private readonly IOpenIddictServerDispatcher _dispatcher;
		private readonly IOptions<OpenIddictClientOptions> _options;

		public CustomApplyTokenResponse(IOpenIddictServerDispatcher dispatcher, IOptions<OpenIddictClientOptions> options)
		{
			_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
			_options = options;
		}

		public async ValueTask HandleAsync(OpenIddictServerEvents.ProcessSignInContext context)
		{
			// The match mirrors CustomValidateEndpointUri: absolute endpoints must equal the
			// request URI, and relative ones are resolved against the request's scheme, host and
			// port before comparing.
			if (context.RequestUri is not null && _options.Value.RedirectionEndpointUris.Any(uri =>
			{
				// If the redirection endpoint URI is absolute, ensure it matches
				// the current request URL, whether it uses HTTP or HTTPS.
				if (uri.IsAbsoluteUri)
				{
					return uri.Equals(context.RequestUri);
				}

				return Uri.TryCreate(
					baseUri: new Uri(context.RequestUri.GetLeftPart(UriPartial.Authority)),
					relativeUri: uri.OriginalString,
					result: out var other) && other.Equals(context.RequestUri);
			}))
			{
				return;
			}

			// A fresh built-in handler receives the injected dispatcher, so the response is
			// written exactly as the removed handler would write it.
			await new OpenIddictServerHandlers.Exchange.ApplyTokenResponse<OpenIddictServerEvents.ProcessSignInContext>(_dispatcher).HandleAsync(context);
		}
	}

	/// <summary>
	/// Registers the redirection-aware token response handler in place of the built-in one;
	/// RequireTokenRequest limits it to sign-ins on token requests.
	/// </summary>
	public static OpenIddictServerBuilder AllowSigninInRedirection(this OpenIddictServerBuilder builder)
	{
		builder.RemoveEventHandler(OpenIddictServerHandlers.Exchange.ApplyTokenResponse<OpenIddictServerEvents.ProcessSignInContext>.Descriptor);
		builder.AddEventHandler<OpenIddictServerEvents.ProcessSignInContext>(a =>
		{
			a.UseScopedHandler<CustomApplyTokenResponse>();
			a.AddFilter<OpenIddictServerHandlerFilters.RequireTokenRequest>();
			a.SetOrder(OpenIddictServerHandlers.Exchange.ApplyTokenResponse<OpenIddictServerEvents.ProcessSignInContext>.Descriptor.Order);
		});

		return builder;
	}

	/// <summary>
	/// A null collection throws; with no callback every OpenIdOptions default applies.
	/// </summary>
	public static IServiceCollection AddOpenIdCore<TContext, TUser>(this IServiceCollection services,
		Action<OpenIdOptions>? setupAction = null)
		where TContext : DbContext
		where TUser : User<TUser>
	{
		if (services is null)
		{
			throw new ArgumentNullException(nameof(services));
		}

		var options = new OpenIdOptions();

		setupAction?.Invoke(options);

		return AddOpenIdCore<TContext, TUser>(services, options);
	}

	/// <summary>
	/// Configures everything in one chain: core storage, then server, client and validation, and
	/// after that the Identity claim types and the authentication schemes. The replacement
	/// extensions are applied inside the server and client callbacks.
	/// </summary>
	private static IServiceCollection AddOpenIdCore<TContext, TUser>(this IServiceCollection services,
		OpenIdOptions openIdOptions)
		where TContext : DbContext
		where TUser : User<TUser>
	{
		services.AddOpenIddict()
			.AddCore(options =>
			{
				// Entity Framework Core storage is bound to the caller's DbContext type.
				options.UseEntityFrameworkCore().UseDbContext<TContext>();

				// The custom managers, stores and caches are registered under their own interfaces
				// first, so the OpenIddict interfaces below can forward to them.
				options.Services.AddScoped<
					IOpenIdApplicationManager,
					OpenIdApplicationManager<Application<TUser>, TUser>>();
				options.Services.AddScoped<
					IOpenIdApplicationStore<Application<TUser>>,
					OpenIdEntityFrameworkCoreApplicationStore<TUser>>();
				options.Services.AddScoped<
					IOpenIdApplicationCache<Application<TUser>>,
					OpenIdApplicationCache<Application<TUser>>>();

				options.Services.AddScoped<
					Abstractions.Managers.IOpenIdAuthorizationManager,
					OpenIdAuthorizationManager<Authorization<TUser>>>();
				options.Services.AddScoped<
					IOpenIdAuthorizationStore<Authorization<TUser>>,
					OpenIdEntityFrameworkCoreAuthorizationStore<TUser>>();
				options.Services.AddScoped<
					IOpenIdAuthorizationCache<Authorization<TUser>>,
					OpenIdAuthorizationCache<Authorization<TUser>>>();

				options.Services.AddScoped<
					IOpenIdSessionManager,
					OpenIdSessionManager<Session<TUser>>>();
				options.Services.AddScoped<
					IOpenIdSessionStore<Session<TUser>>,
					OpenIdEntityFrameworkCoreSessionStore<TUser>>();
				options.Services.AddScoped<
					IOpenIdSessionCache<Session<TUser>>,
					OpenIdSessionCache<Session<TUser>>>();

				options.Services.AddScoped<
					IOpenIdTokenManager,
					OpenIdTokenManager<Token<TUser>>>();
				options.Services.AddScoped<
					IOpenIdTokenStore<Token<TUser>>,
					OpenIdEntityFrameworkCoreTokenStore<TUser>>();
				options.Services.AddScoped<
					IOpenIdTokenCache<Token<TUser>>,
					OpenIdTokenCache<Token<TUser>>>();

				// RemoveAll drops any earlier registration of the OpenIddict interface, and the
				// factory forwards to the custom service, so within one scope both interfaces
				// resolve to the same instance.
				options.Services.RemoveAll<IOpenIddictApplicationManager>();
				options.Services.AddScoped<IOpenIddictApplicationManager>(provider => provider.GetRequiredService<IOpenIdApplicationManager>());
				options.Services.RemoveAll<IOpenIddictApplicationStore<Application<TUser>>>();
				options.Services.AddScoped<IOpenIddictApplicationStore<Application<TUser>>>(provider => provider.GetRequiredService<IOpenIdApplicationStore<Application<TUser>>>());
				options.Services.RemoveAll<IOpenIddictApplicationCache<Application<TUser>>>();
				options.Services.AddScoped<IOpenIddictApplicationCache<Application<TUser>>>(provider => provider.GetRequiredService<IOpenIdApplicationCache<Application<TUser>>>());

				options.Services.RemoveAll<IOpenIddictAuthorizationManager>();
				options.Services.AddScoped<IOpenIddictAuthorizationManager>(provider => provider.GetRequiredService<Abstractions.Managers.IOpenIdAuthorizationManager>());
				options.Services.RemoveAll<IOpenIddictAuthorizationStore<Authorization<TUser>>>();
				options.Services.AddScoped<IOpenIddictAuthorizationStore<Authorization<TUser>>>(provider => provider.GetRequiredService<IOpenIdAuthorizationStore<Authorization<TUser>>>());
				options.Services.RemoveAll<IOpenIddictAuthorizationCache<Authorization<TUser>>>();
				options.Services.AddScoped<IOpenIddictAuthorizationCache<Authorization<TUser>>>(provider => provider.GetRequiredService<IOpenIdAuthorizationCache<Authorization<TUser>>>());

				options.Services.RemoveAll<IOpenIddictTokenManager>();
				options.Services.AddScoped<IOpenIddictTokenManager>(provider => provider.GetRequiredService<IOpenIdTokenManager>());
				options.Services.RemoveAll<IOpenIddictTokenStore<Token<TUser>>>();
				options.Services.AddScoped<IOpenIddictTokenStore<Token<TUser>>>(provider => provider.GetRequiredService<IOpenIdTokenStore<Token<TUser>>>());
				options.Services.RemoveAll<IOpenIddictTokenCache<Token<TUser>>>();
				options.Services.AddScoped<IOpenIddictTokenCache<Token<TUser>>>(provider => provider.GetRequiredService<IOpenIdTokenCache<Token<TUser>>>());

				// Scopes use the stock OpenIddict manager over a custom Entity Framework store; no
				// custom scope cache is registered.
				options.Services.RemoveAll<IOpenIddictScopeManager>();
				options.Services.AddScoped<IOpenIddictScopeManager,
					global::OpenIddict.Core.OpenIddictScopeManager<Scope<TUser>>>();
				options.Services.RemoveAll<IOpenIddictScopeStore<Scope<TUser>>>();
				options.Services.AddScoped<IOpenIddictScopeStore<Scope<TUser>>, OpenIdEntityFrameworkCoreScopeStore<TUser>>();


				if (!openIdOptions.DisableQuartzJobs)
				{
					// The first callback sets authorization and token lifespans and the refire
					// count, and the second sets the session lifespan, all copied from
					// OpenIdOptions.
					OpenIdQuartzExtensions.UseQuartz(options).Configure(a =>
					{
						a.MinimumAuthorizationLifespan = openIdOptions.QuartzMinimumAuthorizationLifespan;
						a.MinimumTokenLifespan = openIdOptions.QuartzMinimumTokenLifespan;
						a.MaximumRefireCount = openIdOptions.QuartzMaximumRefireCount;
					}).Configure(b =>
					{
						b.MinimumSessionLifespan = openIdOptions.QuartzMinimumSessionLifespan;
					});
				}
			})
			.AddServer(options =>
			{
				// When no issuer is given, SetIssuer is not called and the server keeps its own
				// setting.
				if (openIdOptions.Issuer is not null)
				{
					options.SetIssuer(openIdOptions.Issuer);
				}

				if (!openIdOptions.DisableServerPasswordFlow)
				{
					options.AllowPasswordFlow();
				}

				if (!openIdOptions.DisableServerClientCredentialsFlow)
				{
					options.AllowClientCredentialsFlow();
				}

				if (!openIdOptions.DisableServerAuthorizationCodeFlow)
				{
					options.AllowAuthorizationCodeFlow();
				}

				if (!openIdOptions.DisableServerRefreshTokenFlow)
				{
					options.AllowRefreshTokenFlow();
				}

				// The custom grant name must match the one enabled on the client below.
				if (!openIdOptions.DisableServerPersonatedClientCredentialsFlow)
				{
					options.AllowCustomFlow("personated_client_credentials");
				}

				// An empty list skips the setter; otherwise the strings are spread into the array
				// the server setter takes.
				if (openIdOptions.TokenEndpointUris.Count > 0)
				{
					options.SetTokenEndpointUris([.. openIdOptions.TokenEndpointUris]);
				}

				if (openIdOptions.TokenIntrospectionEndpointUris.Count > 0)
				{
					options.SetIntrospectionEndpointUris([.. openIdOptions.TokenIntrospectionEndpointUris]);
				}

				if (openIdOptions.RevocationEndpointUris.Count > 0)
				{
					options.SetRevocationEndpointUris([.. openIdOptions.RevocationEndpointUris]);
				}

				if (openIdOptions.AuthorizationEndpointUris.Count > 0)
				{
					options.SetAuthorizationEndpointUris([.. openIdOptions.AuthorizationEndpointUris]);
				}

				if (openIdOptions.UserInfoEndpointUris.Count > 0)
				{
					options.SetUserInfoEndpointUris([.. openIdOptions.UserInfoEndpointUris]);
				}

				if (openIdOptions.EndSessionEndpointUris.Count > 0)
				{
					options.SetEndSessionEndpointUris([.. openIdOptions.EndSessionEndpointUris]);
				}

				if (openIdOptions.JsonWebKeySetEndpointUris.Count > 0)
				{
					options.SetJsonWebKeySetEndpointUris([.. openIdOptions.JsonWebKeySetEndpointUris]);
				}

				if (openIdOptions.ConfigrationEndpointUris.Count > 0)
				{
					options.SetConfigurationEndpointUris([.. openIdOptions.ConfigrationEndpointUris]);
				}

				// Lifetimes are passed through unchanged, null included.
				options.SetAuthorizationCodeLifetime(openIdOptions.AuthorizationCodeLifetime);

				options.SetRefreshTokenLifetime(openIdOptions.RefreshTokenLifetime);

				options.SetAccessTokenLifetime(openIdOptions.AccesstokenLifetime);

				// A missing certificate falls back to a development certificate; the same choice
				// is repeated for the client.
				if (openIdOptions.EncryptionCertificate is null)
				{
					options.AddDevelopmentEncryptionCertificate();
				}

				else
				{
					options.AddEncryptionCertificate(openIdOptions.EncryptionCertificate);
				}

				if (openIdOptions.SigningCertificate is null)
				{
					options.AddDevelopmentSigningCertificate();
				}

				else
				{
					options.AddSigningCertificate(openIdOptions.SigningCertificate);
				}

				if (openIdOptions.DisableAccessTokensEncryption)
				{
					options.DisableAccessTokenEncryption();
				}

				// User info passthrough is always enabled, so the application handles that
				// endpoint itself.
				var aspNetCore = options.UseAspNetCore().EnableUserInfoEndpointPassthrough();

				if (openIdOptions.DisableTransportSecurityRequirement)
				{
					aspNetCore.DisableTransportSecurityRequirement();
				}

				// Authorization passthrough is enabled only together with the server authorization
				// code flow.
				if (!openIdOptions.DisableServerAuthorizationCodeFlow)
				{
					aspNetCore.EnableAuthorizationEndpointPassthrough();
				}

				// Token and end-session passthrough are enabled when any of these four flows is
				// on; only with all four disabled do both stay off.
				if (!openIdOptions.DisableServerRefreshTokenFlow ||
					!openIdOptions.DisableServerClientCredentialsFlow ||
					!openIdOptions.DisableServerAuthorizationCodeFlow ||
					!openIdOptions.DisableServerPasswordFlow)
				{
					aspNetCore
						.EnableTokenEndpointPassthrough()
						.EnableEndSessionEndpointPassthrough();
				}

				// The client redirection endpoints it compares against are read from IOptions when
				// a request arrives, so registering this before AddClient configures them is fine.
				options.AllowSigninInRedirection();

				if (!openIdOptions.DisableDataProtection)
				{
					options.UseDataProtection();
				}

				// Reference tokens on the server pair with EnableTokenEntryValidation on the
				// validation side below.
				if (openIdOptions.EnableTokenEntryValidation)
				{
					options.UseReferenceAccessTokens();
					options.UseReferenceRefreshTokens();
				}

				// The server-side replacements come next: session-aware entries, JSON
				// authorization redirects, JSON local errors and forwarded-prefix discovery.
				options.AddSessions();

				options.HandleAuthorizationRedirections();

				options.AddJsonErrors();

				options.ForwardedPrefixInConfiguration();
			})
			.AddClient(options =>
			{
				if (!openIdOptions.DisableClientPasswordFlow)
				{
					options.AllowPasswordFlow();
				}

				if (!openIdOptions.DisableClientClientCredentialsFlow)
				{
					options.AllowClientCredentialsFlow();
				}

				// The client code flow needs at least one provider registration as well as the
				// enable flag.
				if (!openIdOptions.DisableClientAuthorizationCodeFlow &&
					openIdOptions.ClientRegistrations.Any())
				{
					options.AllowAuthorizationCodeFlow();
				}

				if (!openIdOptions.DisableClientRefreshTokenFlow)
				{
					options.AllowRefreshTokenFlow();
				}

				if (!openIdOptions.DisableClientPersonatedClientCredentialsFlow)
				{
					options.AllowCustomFlow("personated_client_credentials");
				}

				// The client uses the System.Net.Http integration for its outgoing requests.
				options.UseSystemNetHttp();

				if (openIdOptions.RedirectionEndpointUris.Count > 0)
				{
					// Example: registrations "alpha" and "beta" with
					// "/oidc/login/{provider}/callback" give "/oidc/login/alpha/callback" and
					// "/oidc/login/beta/callback"; a URI without the placeholder is kept as is.
					var providers = openIdOptions.ClientRegistrations.Select(builder => builder.ProviderName).ToArray();
					var redirectionEndpointsUris = openIdOptions.RedirectionEndpointUris.SelectMany(uri =>
					{
						if (uri.Contains("{provider}"))
						{
							return providers.Select(provider => uri.Replace("{provider}", provider));
						}

						return [uri];
					}).ToArray();
					options.SetRedirectionEndpointUris(redirectionEndpointsUris);
				}

				// The state token lifetime defaults to five minutes in OpenIdOptions.
				options.SetStateTokenLifetime(openIdOptions.StateTokenLifetime);

				var aspNetCore = options.UseAspNetCore();
				if (openIdOptions.DisableTransportSecurityRequirement)
				{
					aspNetCore.DisableTransportSecurityRequirement();
				}

				// Redirection passthrough lets the application handle provider callbacks itself.
				aspNetCore.EnableRedirectionEndpointPassthrough();

				if (openIdOptions.EncryptionCertificate is null)
				{
					options.AddDevelopmentEncryptionCertificate();
				}

				else
				{
					options.AddEncryptionCertificate(openIdOptions.EncryptionCertificate);
				}

				if (openIdOptions.SigningCertificate is null)
				{
					options.AddDevelopmentSigningCertificate();
				}

				else
				{
					options.AddSigningCertificate(openIdOptions.SigningCertificate);
				}

				// Each registration is added to the client one by one, in array order.
				foreach (var registration in openIdOptions.ClientRegistrations)
				{
					options.AddRegistration(registration);
				}

				// Web providers come from the OpenIddict client web integration.
				options.UseWebProviders();

				// Client replacements: session-aware token entries, the relaxed redirection check
				// and JSON authorization redirects.
				options.AddSessions();

				options.AllowDifferentRedirection();

				options.HandleAuthorizationRedirections();
			})
			.AddValidation(options =>
			{
				// Validation uses the local server's configuration, so tokens issued by this
				// application are validated in-process.
				options.UseLocalServer();

				options.UseAspNetCore();

				if (!openIdOptions.DisableDataProtection)
				{
					options.UseDataProtection();
				}

				// With these claim types, User.Identity.Name and IsInRole read the "name" and
				// "role" claims of validated tokens.
				options.Configure(valOptions =>
				{
					valOptions.TokenValidationParameters.NameClaimType = OpenIddictConstants.Claims.Name;
					valOptions.TokenValidationParameters.RoleClaimType = OpenIddictConstants.Claims.Role;
				});

				if (openIdOptions.EnableTokenEntryValidation)
				{
					options.EnableTokenEntryValidation();
				}

				if (openIdOptions.EnableAuthorizationEntryValidation)
				{
					options.EnableAuthorizationEntryValidation();
				}
			});

		// Identity is given the same claim types, so its user name, user id and role lookups match
		// the claims OpenIddict issues.
		services.Configure<IdentityOptions>(options =>
		{
			options.ClaimsIdentity.UserNameClaimType = OpenIddictConstants.Claims.Name;
			options.ClaimsIdentity.UserIdClaimType = OpenIddictConstants.Claims.Subject;
			options.ClaimsIdentity.RoleClaimType = OpenIddictConstants.Claims.Role;
		});

		services.AddAuthorization(options =>
		{
		});

		// The OpenIddict validation scheme becomes the default and authenticate scheme, so
		// endpoints without an explicit scheme authenticate through it.
		services.AddAuthentication(options =>
		{
			options.DefaultScheme = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;
			options.DefaultAuthenticateScheme = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;
		})
		.AddBearerToken(IdentityConstants.BearerScheme, options =>
		{
			// Sign-in on the Identity bearer scheme is forwarded to the OpenIddict server, and
			// authenticate, challenge and forbid to validation, so that scheme never issues its
			// own tokens.
			options.ForwardSignIn = OpenIddictServerAspNetCoreDefaults.AuthenticationScheme;
			options.ForwardAuthenticate = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;
			options.ForwardChallenge = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;
			options.ForwardForbid = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;
		});

		return services;
	}

	/// <summary>
	/// Stores the callback in the options system; it runs when OpenIdEndpointOptions is first
	/// resolved, and a null collection throws.
	/// </summary>
	public static IServiceCollection ConfigureOpenIdApiEndpoints(this IServiceCollection services,
		Action<OpenIdEndpointOptions> setupAction)
	{
		if (services is null)
		{
			throw new ArgumentNullException(nameof(services));
		}

		services.Configure(setupAction);

		return services;
	}
	#endregion
}
