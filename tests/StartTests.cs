using Xunit;

namespace AgentShare.Companion.Tests;

[Collection("app")]
public sealed class StartTests
{
    [Fact]
    public void Start_without_identity_shows_plain_header_and_sign_in()
    {
        var tray = new Tray();
        var menu = tray.Menu();
        tray.Exit();
        Assert.Equal("Agent Share", menu[0]);
        Assert.Contains("Log ind…", menu);
    }
}
