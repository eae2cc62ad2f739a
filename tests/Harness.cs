using System.Reflection;
using System.Text.Json.Nodes;
using AgentShare.Stubs;
using Xunit;

namespace AgentShare.Companion.Tests;

/// <summary>
/// One share server stand-in for all tests, the data folder under XDG_DATA_HOME, the browser
/// stand-in as BROWSER (through a wrapper that also notes what it was asked to open), and one UI
/// thread with a message loop on which every form and the tray app live.
/// </summary>
public sealed class World
{
    public static readonly World It = new();
    public readonly ShareServer Server;
    public readonly string Data, Opened;
    private readonly SynchronizationContext _ui;

    private World()
    {
        var root = Path.Combine(Path.GetTempPath(), "asc-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        Data = Path.Combine(root, "AgentShareCompanion");
        Directory.CreateDirectory(Data);
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Server = new ShareServer(port, Path.Combine(root, "server"));
        new AppConfig
        {
            ServerBaseUrl = Server.BaseUrl, OidcIssuer = Server.Issuer, OidcClientId = "tests",
            AppInstallerUrl = Server.BaseUrl + "/companion.appinstaller",
        }.Save();
        Opened = Path.Combine(root, "opened.txt");
        var repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        var browser = Path.Combine(root, "browser");
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" >> '{Opened}'\nexec '{repo}/stubs/browser' \"$1\"\n");
        System.Diagnostics.Process.Start("chmod", $"+x {browser}")!.WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", browser);

        SynchronizationContext? ctx = null;
        using var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        _ui = ctx!;
    }

    /// <summary>Runs f on the UI thread and waits for it.</summary>
    public T Ui<T>(Func<T> f)
    {
        var tcs = new TaskCompletionSource<T>();
        _ui.Post(_ => { try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); } }, null);
        return tcs.Task.GetAwaiter().GetResult();
    }

    public void Ui(Action a) => Ui(() => { a(); return 0; });

    /// <summary>Queues a on the UI thread without waiting, for actions that open a modal dialog.</summary>
    public void Post(Action a) => _ui.Post(_ => a(), null);

    /// <summary>Raises a control's protected On… event method, as the input would.</summary>
    public static void Raise(Control c, string method, EventArgs e) =>
        c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { e });

    /// <summary>When a form titled <paramref name="title"/> opens, acts on it on the UI thread.</summary>
    public void WhenShown(string title, Action<Form> act) => Ui(() =>
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == title && x.Visible && x.Modal);
            if (f is null) return;
            timer.Stop();
            act(f);
        };
        timer.Start();
    });

    public static void Until(Func<bool> done, string what, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("waited in vain for " + what);
            Thread.Sleep(100);
        }
    }

    public string LogText() => File.Exists(Path.Combine(Data, "companion.log")) ? File.ReadAllText(Path.Combine(Data, "companion.log")) : "";

    public List<JsonObject> Received() => File.Exists(Server.RecordPath)
        ? File.ReadAllLines(Server.RecordPath).Select(l => JsonNode.Parse(l)!.AsObject()).ToList()
        : new();
}

/// <summary>The tray app as the program runs it, reached through its menu.</summary>
public sealed class Tray
{
    public readonly TrayApp App;
    public Tray() => App = World.It.Ui(() => new TrayApp());

    public T Field<T>(string name) =>
        (T)typeof(TrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(App)!;

    public List<string> Menu() => World.It.Ui(() =>
        Field<NotifyIcon>("_icon").ContextMenuStrip!.Items.Cast<ToolStripItem>().Select(i => i.Text ?? "").ToList());

    public void Click(string startsWith) => World.It.Post(() =>
        Field<NotifyIcon>("_icon").ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => (i.Text ?? "").StartsWith(startsWith)).PerformClick());

    public Task Call(string method) => World.It.Ui(() =>
        (Task)typeof(TrayApp).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(App, null)!);

    /// <summary>Signs in through the menu, as the user does, and waits for the agents.</summary>
    public Tray SignedIn()
    {
        if (Menu().Contains("Log ind…")) Click("Log ind…");
        World.Until(() => Menu().Any(t => t.Contains("Ada")), "agents in the menu");
        return this;
    }

    public Tray SignedOut()
    {
        if (Menu().Contains("Log ud")) Click("Log ud");
        World.Until(() => Menu().Contains("Log ind…"), "the sign-in entry");
        return this;
    }

    public void Exit()
    {
        Click("Afslut");
        World.Until(() => !World.It.Ui(() => Field<NotifyIcon>("_icon").Visible), "the icon to leave");
    }
}

[CollectionDefinition("app", DisableParallelization = true)]
public sealed class AppCollection { }
