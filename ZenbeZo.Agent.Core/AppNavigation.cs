using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Agent.Core;

/// <summary>What the lobby window does with a page it is asked to show.</summary>
public enum NavigationDecision
{
    /// <summary>Show it in the window.</summary>
    Allow,
    /// <summary>Open it in the player's browser instead.</summary>
    ExternalBrowser,
    /// <summary>The website finished a sign-in: exchange the device token for a web session.</summary>
    PairingComplete,
    /// <summary>Show nothing.</summary>
    Deny
}

/// <summary>
/// The lobby window's rules: the server's own pages stay in the window, other web pages go to the
/// browser, and nothing else is opened at all.
/// </summary>
public static class AppNavigation
{
    /// <summary>Same scheme, host and port.</summary>
    public static bool IsSameOrigin(Uri server, Uri uri) =>
        string.Equals(server.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(server.IdnHost, uri.IdnHost, StringComparison.OrdinalIgnoreCase)
        && server.Port == uri.Port;

    /// <summary>
    /// The decision for <paramref name="uri"/>, and for the pairing page the local path it asks to
    /// return to (null when it names none, or anything but a path on this server).
    /// </summary>
    public static (NavigationDecision decision, string? returnUrl) Decide(Uri server, Uri uri)
    {
        // The window blanks itself on sign-out.
        if (uri.AbsoluteUri == "about:blank") return (NavigationDecision.Allow, null);
        if (IsSameOrigin(server, uri))
        {
            if (!uri.AbsolutePath.Equals(AgentApiRoutes.PairPage, StringComparison.OrdinalIgnoreCase))
                return (NavigationDecision.Allow, null);
            var returnUrl = System.Web.HttpUtility.ParseQueryString(uri.Query)["returnUrl"];
            // One leading slash: "//host" and "/\\host" would leave the server.
            var local = returnUrl is not null && returnUrl.StartsWith('/')
                && !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\");
            return (NavigationDecision.PairingComplete, local ? returnUrl : null);
        }
        return uri.Scheme is "http" or "https"
            ? (NavigationDecision.ExternalBrowser, null)
            : (NavigationDecision.Deny, null);
    }
}
