using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;
using Windows.Storage.Streams;
using AgentShare.Companion.Auth;
using Xunit;

namespace AgentShare.Companion.Tests;

/// <summary>Quick message, screen snip and the share target, down to what the server stand-in received.</summary>
[Collection("app")]
public sealed class SendTests
{
    private static void Answer(string title, string text) => World.It.WhenShown(title, f =>
    {
        f.Controls.OfType<TextBox>().Single().Text = text;
        ((Button)f.AcceptButton!).PerformClick();
    });

    private static void NoModalOpen() => World.Until(() => World.It.Ui(() =>
        !Application.OpenForms.Cast<Form>().Any(f => f.Modal)), "the dialogs to close");

    [Fact]
    public void Quick_message_goes_to_the_agent_clicked_and_blank_sends_nothing()
    {
        var tray = new Tray().SignedIn();
        var before = World.It.Received().Count;
        Answer("Send til Bo", "kør testene");
        tray.Click("🟡 Bo");
        World.Until(() => World.It.Received().Count > before, "the message");
        var got = World.It.Received().Last();
        Assert.Equal(("agent-bo", "text", "kør testene", "Desktop"),
            ((string)got["inbox"]!, (string)got["kind"]!, (string)got["text"]!, (string)got["source"]!));

        Answer("Send til Ada", "   ");
        tray.Click("🟢 Ada");
        Thread.Sleep(500);
        NoModalOpen();
        Thread.Sleep(500);
        tray.Exit();
        Assert.Equal(before + 1, World.It.Received().Count);
    }

    private static void Overlay(Action<Form> act) => World.It.WhenShown("", act);

    [Fact]
    public void Snip_sends_the_dragged_region_to_the_enabled_inbox_picked()
    {
        var tray = new Tray().SignedIn();
        var before = World.It.Received().Count;
        Overlay(f =>
        {
            World.Raise(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 20, 0));
            World.Raise(f, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 50, 40, 0));
            World.Raise(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 50, 40, 0));
        });
        var offered = new List<string>();
        World.It.WhenShown("Send skærmklip til…", f =>
        {
            var list = f.Controls.OfType<ListBox>().Single();
            offered.AddRange(list.Items.Cast<string>());
            list.SelectedIndex = 1;
            f.Controls.OfType<TextBox>().Single().Text = "se her";
            ((Button)f.AcceptButton!).PerformClick();
        });
        tray.Click("📸 Klip skærm");
        World.Until(() => World.It.Received().Count > before, "the snip");
        tray.Exit();
        var got = World.It.Received().Last();
        Assert.Equal(2, offered.Count);
        Assert.Equal(("agent-bo", "file", "se her", "image/png"),
            ((string)got["inbox"]!, (string)got["kind"]!, (string)got["note"]!, (string)got["contentType"]!));
        using var png = new Bitmap((string)got["saved"]!);
        Assert.Equal(new Size(40, 20), png.Size);
    }

    [Fact]
    public void Snip_cancelled_with_Esc_sends_nothing()
    {
        var tray = new Tray().SignedIn();
        var before = World.It.Received().Count;
        Overlay(f => World.Raise(f, "OnKeyDown", new KeyEventArgs(Keys.Escape)));
        tray.Click("📸 Klip skærm");
        Thread.Sleep(500);
        NoModalOpen();
        Thread.Sleep(500);
        tray.Exit();
        Assert.Equal(before, World.It.Received().Count);
    }

    private static (ShareServerClient, List<AgentDto>) SignedInServer()
    {
        new Tray().SignedIn().Exit();
        var cfg = AppConfig.Load();
        var oidc = new OidcClient(cfg);
        var server = new ShareServerClient(cfg, () => oidc.GetAccessTokenAsync());
        return (server, server.GetAgentsAsync(onlyActive: true).GetAwaiter().GetResult());
    }

    [Fact]
    public async Task Shared_text_goes_to_the_agent_picked()
    {
        var (server, agents) = SignedInServer();
        World.It.WhenShown("Agent Share — vælg agent", f =>
        {
            f.Controls.OfType<ListBox>().Single().SelectedIndex = 1;
            ((Button)f.AcceptButton!).PerformClick();
        });
        var id = World.It.Ui(() => AgentPicker.Show(agents));
        var view = new DataPackageView();
        view.Set(StandardDataFormats.Text, "delt tekst");
        var before = World.It.Received().Count;
        await ShareActivation.HandleAsync(new ShareOperation(view), server, new[] { id! });
        var got = World.It.Received().Skip(before).Single();
        Assert.Equal(("agent-bo", "delt tekst"), ((string)got["inbox"]!, (string)got["text"]!));
    }

    [Fact]
    public async Task Share_sends_only_the_first_format_present_to_each_target()
    {
        var (server, _) = SignedInServer();
        var file = Path.Combine(World.It.Data, "delt.txt");
        File.WriteAllText(file, "indhold");
        var all = new DataPackageView();
        all.Set(StandardDataFormats.Text, "tekst");
        all.Set(StandardDataFormats.WebLink, new Uri("https://example.org/a"));
        all.Set(StandardDataFormats.Bitmap, RandomAccessStreamReference.CreateFromFile(new StorageFile(file)));
        all.Set(StandardDataFormats.StorageItems, new IStorageItem[] { new StorageFile(file) });
        var link = new DataPackageView();
        link.Set(StandardDataFormats.Text, "tekst");
        link.Set(StandardDataFormats.WebLink, new Uri("https://example.org/a"));
        var before = World.It.Received().Count;
        await ShareActivation.HandleAsync(new ShareOperation(all), server, new[] { "agent-ada" });
        await ShareActivation.HandleAsync(new ShareOperation(link), server, new[] { "agent-ada", "agent-bo" });
        var got = World.It.Received().Skip(before).ToList();
        Assert.Equal(new[] { "file", "url", "url" }, got.Select(g => (string)g["kind"]!));
        Assert.Equal("delt.txt", (string)got[0]["fileName"]!);
    }

    [Fact]
    public async Task Share_refused_by_the_server_reports_the_error_and_not_completion()
    {
        var view = new DataPackageView();
        view.Set(StandardDataFormats.Text, "tekst");
        var server = new ShareServerClient(AppConfig.Load(), () => Task.FromResult<string?>("ukendt"));
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { await ShareActivation.HandleAsync(new ShareOperation(view), server, new[] { "agent-ada" }); }
        finally { Console.SetOut(console); }
        Assert.Contains("share: error: Kunne ikke dele:", output.ToString());
        Assert.DoesNotContain("share: completed", output.ToString());
    }
}
