/*
 * Groups string keys used for application settings and callback values.
 */
namespace Dalrazo.OpenId.Abstractions;
public static class OpenIdConstants
{
    /// <summary>
    /// Because these are const, callers compile the values in, so a change needs a rebuild of any
    /// assembly that uses them.
    /// </summary>
    public static class ApplicationSettings
    {
        public const string Image = "image";
        public const string UserId = "userid";
    }

    public static class Callbacks
    {
        public const string State = "callback.state";
        public const string Scope = "callback.scope";
    }
}
