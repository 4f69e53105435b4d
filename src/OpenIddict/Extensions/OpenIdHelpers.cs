namespace Dalrazo.OpenId.OpenIddict.Extensions;

/// <summary>
/// Helpers shared by the OpenIddict managers, stores and server handlers of this module.
/// </summary>
public static class OpenIdHelpers
{
    /// <summary>
    /// Tells whether an exception must never be caught and turned into another one: the process
    /// cannot go on safely after it.
    /// </summary>
    public static bool IsFatal(this Exception exception)
    {
        return exception switch
        {
            OutOfMemoryException or StackOverflowException or AccessViolationException
                or AppDomainUnloadedException or ThreadAbortException or ThreadInterruptedException => true,
            AggregateException aggregate => aggregate.InnerExceptions.Any(IsFatal),
            _ => exception.InnerException is not null && IsFatal(exception.InnerException)
        };
    }

    /// <summary>
    /// Tells whether an absolute URI is a file path written without the file:// scheme (such as
    /// "/etc/passwd" or "C:\file"), which the runtime turns into a file URI.
    /// </summary>
    public static bool IsImplicitFileUri(this Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        return uri.IsAbsoluteUri && uri.IsFile &&
            !uri.OriginalString.StartsWith(uri.Scheme, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves <paramref name="right"/> against the base <paramref name="left"/>; an absolute
    /// <paramref name="right"/> is returned as is, and a null one gives null.
    /// </summary>
    public static Uri? CreateAbsoluteUri(Uri? left, Uri? right)
    {
        if (right is null)
        {
            return null;
        }

        if (right.IsAbsoluteUri)
        {
            return right;
        }

        if (left is null || !left.IsAbsoluteUri)
        {
            throw new ArgumentException("The base URI must be absolute.", nameof(left));
        }

        // The base is treated as a folder, so "https://host/app" + "token" gives
        // "https://host/app/token" and not "https://host/token".
        var root = left.OriginalString.EndsWith('/') ? left : new Uri(left.OriginalString + "/", UriKind.Absolute);

        return new Uri(root, right.OriginalString.TrimStart('/'));
    }
}
