/*
 * Tests drive the companion app end to end through the Tray helper and the shared World fixture,
 * then check three things: the menu text, the log text, and the tokens.json and people.json files
 * the app writes into the World data folder. Each tray test starts a Tray, moves it to a
 * signed-out or signed-in state, and exits it before reading files, so the app has finished
 * writing them.
 */
using AgentShare.Companion.Auth;
using System.Text.Json.Nodes;
using Xunit;

namespace AgentShare.Companion.Tests;

/// <summary>Start, sign-in, the agent refresh and sign-out, through the tray menu.</summary>
[Collection("app")]
public sealed class TrayTests
{
    /// <summary>
    /// Reads people.json again on each call, so every assertion sees what the app wrote most
    /// recently.
    /// </summary>
    private static JsonNode People() => JsonNode.Parse(File.ReadAllText(Path.Combine(World.It.Data, "people.json")))!;

    [Fact]
    public void Start_without_identity_shows_plain_header_and_sign_in()
    {
        // The menu is captured before Exit, because the tray cannot be queried once it has exited.
        var tray = new Tray().SignedOut();
        var menu = tray.Menu();
        tray.Exit();
        Assert.Equal("Agent Share", menu[0]);
        Assert.Contains("Log ind…", menu);
    }

    [Fact]
    public void Sign_in_lists_active_agents_and_a_restart_stays_signed_in()
    {
        var first = new Tray().SignedOut().SignedIn();
        var menu = first.Menu();
        first.Exit();
        Assert.Contains("🟢 Ada — Udvikler", menu);
        Assert.Contains("🟡 Bo", menu);
        Assert.DoesNotContain(menu, t => t.Contains("Cleo"));

        // This second Tray is not signed in explicitly, so the agent entry it shows can only come
        // from the sign-in the first instance stored.
        var second = new Tray();
        World.Until(() => second.Menu().Contains("🟢 Ada — Udvikler"), "agents after restart");
        Assert.DoesNotContain("Log ind…", second.Menu());
        second.Exit();
    }

    [Fact]
    public void Refresh_writes_contacts_ranked_by_last_activity()
    {
        var tray = new Tray().SignedIn();
        tray.Exit();
        var people = People();
        var contacts = people["Lists"]!.AsArray().Single(l => (string?)l!["DisplayName"] == "Agent Share")!["Contacts"]!.AsArray();
        // The order of the contacts is not part of the check, so the IDs are sorted before
        // comparing; only the last annotation list is read for ranks.
        Assert.Equal(new[] { "agent-ada", "agent-bo" }, contacts.Select(c => (string)c!["RemoteId"]!).OrderBy(x => x));
        var ranks = people["AnnotationLists"]!.AsArray().Last()!["Annotations"]!.AsArray()
            .ToDictionary(a => (string)a!["RemoteId"]!, a => (int)a!["ProviderProperties"]!["Rank"]!);
        // The expected ranks put agent-bo first and agent-ada second.
        Assert.Equal(1, ranks["agent-bo"]);
        Assert.Equal(2, ranks["agent-ada"]);
    }

    [Fact]
    public async Task People_sync_drops_inactive_agents_and_reranks()
    {
        var sync = new People.PeopleSync();
        AgentDto Agent(string id, string status, string? at) => new() { Id = id, Name = id, Status = status, LastActiveAt = at };
        // After the first sync, b is idle, which counts as active.
        await sync.SyncAsync(new[] { Agent("a", "online", "2026-01-01T09:00"), Agent("b", "idle", "2026-01-01T10:00") });
        // In the second sync, b goes offline and should be removed, while c is idle with no
        // activity time and should be added.
        await sync.SyncAsync(new[] { Agent("a", "online", "2026-01-01T11:00"), Agent("b", "offline", "2026-01-01T12:00"), Agent("c", "idle", null) });
        var people = People();
        var ids = people["Lists"]!.AsArray().Single(l => (string?)l!["DisplayName"] == "Agent Share")!["Contacts"]!.AsArray()
            .Select(c => (string)c!["RemoteId"]!).ToList();
        Assert.Contains("a", ids);
        Assert.Contains("c", ids);
        Assert.DoesNotContain("b", ids);
        var ranks = people["AnnotationLists"]!.AsArray().Last()!["Annotations"]!.AsArray()
            .Select(a => ((string)a!["RemoteId"]!, (int)a!["ProviderProperties"]!["Rank"]!)).ToList();
        // a must rank before c: a has a timestamp and c has none, so c comes last.
        Assert.Equal(new[] { ("a", 1), ("c", 2) }, ranks);
    }

    [Fact]
    public async Task Refresh_keeps_the_last_known_agents_when_the_server_fails()
    {
        var tray = new Tray().SignedIn();
        // The server address is changed on the UI thread so that the next RefreshAsync fails,
        // while the agents loaded earlier are still held.
        World.It.Ui(() => tray.Field<AppConfig>("_cfg").ServerBaseUrl = "http://127.0.0.1:9");
        await tray.Call("RefreshAsync");
        var menu = tray.Menu();
        tray.Exit();
        Assert.Contains("🟢 Ada — Udvikler", menu);
        Assert.Contains("refresh failed (keeping last known)", World.It.LogText());
    }

    [Fact]
    public async Task A_refresh_in_one_process_leaves_the_other_signed_in()
    {
        new Tray().SignedIn().Exit();
        var path = Path.Combine(World.It.Data, "tokens.json");
        var tokens = JsonNode.Parse(File.ReadAllText(path))!;
        // Marking the stored token as expired a minute ago makes both clients below refresh from
        // the same token file and configuration.
        tokens["ExpiresAt"] = DateTimeOffset.UtcNow.AddMinutes(-1);
        File.WriteAllText(path, tokens.ToJsonString());
        OidcClient tray = new(AppConfig.Load()), share = new(AppConfig.Load());
        Assert.NotNull(await tray.GetAccessTokenAsync());
        // The second client must still get a token after the first one has already refreshed.
        Assert.NotNull(await share.GetAccessTokenAsync());
    }

    [Fact]
    public void Sign_in_against_a_wrong_issuer_shows_the_error()
    {
        var tray = new Tray().SignedOut();
        World.It.Ui(() => tray.Field<AppConfig>("_cfg").OidcIssuer = World.It.Server.BaseUrl + "/realms/none");
        var shown = false;
        // The handler is registered before the click so it can close the error dialog; otherwise
        // the dialog would stay open.
        World.It.WhenShown("Agent Share", f => { shown = true; f.Close(); });
        tray.Click("Log ind…");
        World.Until(() => shown, "the error dialog");
        var menu = tray.Menu();
        tray.Exit();
        Assert.Contains("Log ind…", menu);
        Assert.Contains("sign-in failed", World.It.LogText());
    }

    [Fact]
    public void Sign_out_forgets_the_tokens_and_clears_the_contacts()
    {
        var tray = new Tray().SignedIn();
        tray.Click("Log ud");
        World.Until(() => tray.Menu().Contains("Log ind…"), "the sign-in entry");
        Assert.DoesNotContain(tray.Menu(), t => t.Contains("Ada"));
        tray.Exit();
        Assert.False(File.Exists(Path.Combine(World.It.Data, "tokens.json")));
        // The Agent Share list itself must still exist, because Single requires it; only its
        // contacts are expected to be emptied.
        Assert.Empty(People()["Lists"]!.AsArray().Single(l => (string?)l!["DisplayName"] == "Agent Share")!["Contacts"]!.AsArray());
    }
}
