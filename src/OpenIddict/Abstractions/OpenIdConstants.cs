namespace Dalrazo.OpenId.OpenIddict.Abstractions;

/// <summary>
/// Shared string keys, kept here so that writers and readers use identical literals.
/// </summary>
public static class OpenIdConstants
{
    /// <summary>
    /// These are property keys used to carry callback data.
    /// </summary>
    public static class Callbacks
    {
        /// <summary>
        /// Changing a key's text breaks any stored or in-flight value written under the old key.
        /// </summary>
        public const string State = "callback.state";
        public const string Scope = "callback.scope";
    }
}
