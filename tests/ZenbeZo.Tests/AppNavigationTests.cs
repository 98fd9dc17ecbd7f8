/*
 * Checks how AppNavigation.Decide sorts a URI the app window is about to open, given the server's
 * https origin on port 8443. The same origin and about:blank stay in the window, other origins go
 * to the browser and other schemes are denied. The /pair page completes sign-in, passing on
 * returnUrl only when it decodes to a local path.
 */
using ZenbeZo.Agent.Core;

namespace ZenbeZo.Tests;

public class AppNavigationTests
{
    static readonly Uri Server = new("https://lobby.example:8443/");

    static (NavigationDecision, string?) Decide(string uri) => AppNavigation.Decide(Server, new Uri(uri));

    [Fact]
    public void The_servers_pages_stay_in_the_window()
    {
        Assert.Equal((NavigationDecision.Allow, null), Decide("https://lobby.example:8443/lobby?room=7"));
        Assert.Equal((NavigationDecision.Allow, null), Decide("about:blank"));
    }

    [Fact]
    public void Other_origins_go_to_the_browser_and_other_schemes_nowhere()
    {
        // Omitting the port means 443, and http differs in scheme, so both are origins other than
        // the server's.
        Assert.Equal((NavigationDecision.ExternalBrowser, null), Decide("https://lobby.example/lobby"));
        Assert.Equal((NavigationDecision.ExternalBrowser, null), Decide("http://lobby.example:8443/lobby"));
        Assert.Equal((NavigationDecision.ExternalBrowser, null), Decide("https://elsewhere.example/"));
        Assert.Equal((NavigationDecision.Deny, null), Decide("file:///C:/Windows/win.ini"));
        Assert.Equal((NavigationDecision.Deny, null), Decide("mailto:someone@lobby.example"));
    }

    [Fact]
    public void The_pairing_page_completes_sign_in_and_keeps_only_a_local_return_path()
    {
        Assert.Equal((NavigationDecision.PairingComplete, "/rooms/7?tab=chat"),
            Decide("https://lobby.example:8443/pair?code=ABC&returnUrl=%2Frooms%2F7%3Ftab%3Dchat"));
        Assert.Equal((NavigationDecision.PairingComplete, null), Decide("https://lobby.example:8443/pair?code=ABC"));
        // A returnUrl decoding to "//evil.example" or to a full https URL would leave the server,
        // so it is dropped to null.
        Assert.Equal((NavigationDecision.PairingComplete, null), Decide("https://lobby.example:8443/pair?returnUrl=%2F%2Fevil.example"));
        Assert.Equal((NavigationDecision.PairingComplete, null), Decide("https://lobby.example:8443/pair?returnUrl=https%3A%2F%2Fevil.example"));
    }
}
