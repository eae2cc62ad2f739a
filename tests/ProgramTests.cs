using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace AgentShare.Companion.Tests;

/// <summary>AirPlay child, updates, the PWA and log folder, and the settings file.</summary>
[Collection("app")]
public sealed class ProgramTests
{
    private static readonly string Beside = AppContext.BaseDirectory;

    [Fact]
    public void AirPlay_entry_starts_and_stops_the_child()
    {
        var tray = new Tray().SignedIn();
        tray.Click("📺 Modtag iPhone-skærm");
        World.Until(() => tray.Menu().Contains("⏹ Stop skærmmodtagelse"), "the stop entry");
        var child = World.It.Ui(() => (Process)typeof(AirplayReceiver)
            .GetField("_proc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(tray.Field<AirplayReceiver>("_airplay"))!);
        var log = Path.Combine(World.It.Data, "airplay.log");
        World.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("(Agent Share)' → " + World.It.Server.BaseUrl), "the child's log line");
        tray.Click("⏹ Stop skærmmodtagelse");
        World.Until(() => tray.Menu().Contains("📺 Modtag iPhone-skærm"), "the start entry again");
        tray.Exit();
        Assert.True(child.WaitForExit(5000));
    }

    [Fact]
    public async Task AirPlay_refuses_without_the_binary_or_a_token()
    {
        var cfg = AppConfig.Load();
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new AirplayReceiver(cfg, () => Task.FromResult<string?>(null)).StartAsync());
        var bin = Path.Combine(Beside, "agent-share.exe");
        File.Move(bin, bin + ".away");
        try
        {
            await Assert.ThrowsAsync<FileNotFoundException>(() =>
                new AirplayReceiver(cfg, () => Task.FromResult<string?>("token")).StartAsync());
        }
        finally { File.Move(bin + ".away", bin); }
    }

    [Fact]
    public void Packaged_start_shows_its_version_finds_the_update_and_installs_it()
    {
        var manifest = Path.Combine(Beside, "AppxManifest.xml");
        var feed = Path.Combine(Beside, "AppInstallerUri.txt");
        File.WriteAllText(manifest, "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                                    "<Identity Name=\"AgentShare.Companion\" Version=\"1.0.0.0\" /></Package>");
        File.WriteAllText(feed, World.It.Server.BaseUrl + "/companion.appinstaller");
        try
        {
            var tray = new Tray();
            Assert.Equal("Agent Share v1.0.0", tray.Menu()[0]);
            World.Until(() => tray.Menu().Contains("⬆ Opdatering klar — installer nu"), "the background check");
            World.It.WhenShown("Agent Share", f => f.DialogResult = DialogResult.Yes);
            tray.Click("⬆ Opdatering klar");
            World.Until(() => (string?)XDocument.Load(manifest).Root!.Elements().First().Attribute("Version") == "1.1.0.0", "the install");
            tray.Exit();
        }
        finally { File.Delete(manifest); File.Delete(feed); }
    }

    [Fact]
    public void Manual_check_without_channel_offers_the_command_on_the_clipboard()
    {
        var tray = new Tray();
        World.It.WhenShown("Agent Share", f => f.DialogResult = DialogResult.Yes);
        tray.Click("Søg efter opdateringer…");
        World.Until(() => World.It.Ui(() => Clipboard.GetText()).StartsWith("Add-AppxPackage"), "the clipboard");
        var text = World.It.Ui(() => Clipboard.GetText());
        tray.Exit();
        Assert.Equal("Add-AppxPackage -AppInstallerFile " + World.It.Server.BaseUrl + "/companion.appinstaller", text);
    }

    [Theory]
    [InlineData(UpdateStatus.Available, true)]
    [InlineData(UpdateStatus.Required, true)]
    [InlineData(UpdateStatus.NoUpdates, false)]
    [InlineData(UpdateStatus.NoChannel, false)]
    [InlineData(UpdateStatus.Failed, false)]
    public void Only_available_and_required_are_updates(UpdateStatus status, bool hasUpdate) =>
        Assert.Equal(hasUpdate, new UpdateResult(status).HasUpdate);

    [Fact]
    public void Menu_opens_the_PWA_and_the_log_folder()
    {
        string[] Opened() => File.Exists(World.It.Opened) ? File.ReadAllLines(World.It.Opened) : new string[0];
        var before = Opened().Length;
        var tray = new Tray();
        tray.Click("Åbn Agent Share…");
        tray.Click("Åbn logmappe…");
        World.Until(() => Opened().Length >= before + 2, "both to open");
        tray.Exit();
        var opened = Opened().Skip(before).ToArray();
        Assert.Contains(opened, o => o.StartsWith(World.It.Server.BaseUrl));
        Assert.Contains(opened, o => o.TrimEnd('/').EndsWith("AgentShareCompanion"));
    }

    [Fact]
    public void Settings_are_saved_and_a_broken_file_falls_back_to_defaults()
    {
        var path = Path.Combine(World.It.Data, "config.json");
        var kept = File.ReadAllText(path);
        try
        {
            var cfg = AppConfig.Load();
            cfg.SyncIntervalSeconds = 45;
            cfg.Save();
            Assert.Equal((45, World.It.Server.BaseUrl), (AppConfig.Load().SyncIntervalSeconds, AppConfig.Load().ServerBaseUrl));
            File.WriteAllText(path, "{ \"SyncIntervalSeconds\": ");
            Assert.Equal(new AppConfig().ServerBaseUrl, AppConfig.Load().ServerBaseUrl);
        }
        finally { File.WriteAllText(path, kept); }
    }
}
