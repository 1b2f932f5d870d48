/*
 * Checks a configured public origin and derives from it a WebSocket signalling URL for a console
 * session, plus a browser viewer URL when an access token is supplied. Build parses the origin
 * first, so a bad origin throws before the session id is checked.
 */
using System;

namespace ZenriZa.HyperV.Agent.Services;

public static class ConsolePublicUrls
{
    public static Uri ParseBaseUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(baseUri.UserInfo) ||
            !string.IsNullOrEmpty(baseUri.Query) ||
            !string.IsNullOrEmpty(baseUri.Fragment) ||
            baseUri.AbsolutePath != "/")
        {
            throw new InvalidOperationException(
                "Agent:Console:PublicBaseUrl must be an absolute HTTP(S) origin without credentials, path prefix, query or fragment.");
        }
        return baseUri;
    }

    public static (string SignalUrl, string? ViewerUrl) Build(string publicBaseUrl, string sessionId, string? accessToken)
    {
        var baseUri = ParseBaseUrl(publicBaseUrl);
        if (!Guid.TryParse(sessionId, out var sessionGuid))
        {
            throw new ArgumentException("A console session GUID is required.", nameof(sessionId));
        }

        // Host and port carry over from the origin; https becomes wss, and http, the only other
        // scheme ParseBaseUrl lets through, becomes ws.
        var signalUri = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = $"/api/v1/console-sessions/{sessionGuid:D}/signal",
            Query = string.Empty,
            Fragment = string.Empty
        }.Uri.AbsoluteUri;
        // A null or empty token yields no viewer URL.
        if (string.IsNullOrEmpty(accessToken))
        {
            return (signalUri, null);
        }

        // The one-time token is deliberately kept in the fragment so HTTP
        // request/access logs do not capture it.
        var viewerUri = new UriBuilder(baseUri)
        {
            Path = "/console-viewer",
            Query = "signal=" + Uri.EscapeDataString(signalUri),
            Fragment = Uri.EscapeDataString(accessToken)
        }.Uri.AbsoluteUri;
        return (signalUri, viewerUri);
    }
}
