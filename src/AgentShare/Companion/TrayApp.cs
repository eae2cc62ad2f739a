/*
 * Runs the Windows tray icon that lists active agents from the share server and offers quick
 * messages, screen snips to an inbox, AirPlay screen receiving, update installs and sign-in/out. A
 * Windows Forms timer drives a periodic agent refresh with people sync, followed by a throttled
 * update check. Every state change ends in RebuildMenu, which clears the context menu and rebuilds
 * it from _agents, _update, sign-in state and AirPlay state. The server and AirPlay clients get
 * tokens through delegates to the OIDC client, so each request asks for a token at call time.
 * Callbacks that may arrive off the UI thread are marshaled through the menu's handle, which the
 * constructor creates early.
 */
using AgentShare.Companion.Auth;

namespace AgentShare.Companion;

/// <summary>
/// Tray icon + context menu. Shows the active agents with a quick-send
/// entry, screen snip, AirPlay receiving, update checks, sign-in/out,
/// and PWA/log shortcuts.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private readonly AppConfig _cfg;
    private readonly OidcClient _oidc;
    private readonly ShareServerClient _server;
    private readonly AirplayReceiver _airplay;
    private readonly NotifyIcon _icon;
    private readonly People.PeopleSync _people = new();
    private readonly HotKeyWindow _snipHotKey = new();
    private readonly System.Windows.Forms.Timer _timer = new();
    /// <summary>
    /// Last agent list fetched successfully; a failed refresh keeps it, sign-out clears it, and
    /// RebuildMenu makes one menu entry per agent.
    /// </summary>
    private List<AgentDto> _agents = new();
    /// <summary>
    /// Latest update check result, null until the first check finishes; it drives the update menu
    /// entry and tells a silent check whether the update is newly found.
    /// </summary>
    private UpdateResult? _update;
    /// <summary>
    /// MinValue lets the first background check pass the throttle at startup.
    /// </summary>
    private DateTime _lastUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// One-shot action for the next balloon click; the click handler and balloon close both clear
    /// it.
    /// </summary>
    private Action? _onBalloonClick;
    /// <summary>
    /// Set only while SnipAndSendAsync runs past its sign-in check, so a repeated trigger returns
    /// at once.
    /// </summary>
    private bool _snipping;

    public TrayApp()
    {
        _cfg = AppConfig.Load();
        _oidc = new OidcClient(_cfg);
        _server = new ShareServerClient(_cfg, () => _oidc.GetAccessTokenAsync());
        _airplay = new AirplayReceiver(_cfg, () => _oidc.GetAccessTokenAsync());
        // The handler reads _icon when raised, not when subscribed; if _icon or the menu is not
        // usable then, the empty catch drops the rebuild.
        _airplay.Exited += () =>
        {
            // May be raised off the UI thread — hop to the UI thread.
            try { _icon.ContextMenuStrip?.BeginInvoke(new Action(RebuildMenu)); } catch { }
        };

        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Agent Share",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };
        // The menu's handle is made now, so the hotkey and AirPlay callbacks can marshal through it
        // before the menu is first opened.
        _ = _icon.ContextMenuStrip.Handle;
        _icon.DoubleClick += (_, _) => OpenPwa();
        _icon.BalloonTipClicked += (_, _) =>
        {
            // Take the action and clear it before running it, so one click runs it once. A closed
            // balloon clears it too, so a later balloon that sets no action does nothing when clicked.
            var a = _onBalloonClick;
            _onBalloonClick = null;
            a?.Invoke();
        };
        _icon.BalloonTipClosed += (_, _) => _onBalloonClick = null;

        // The interval has a floor of 10 seconds: a SyncIntervalSeconds of 3 gives 10000 ms and 60
        // gives 60000 ms.
        _timer.Interval = Math.Max(10, _cfg.SyncIntervalSeconds) * 1000;
        // Tick runs on the UI thread, so both awaits resume there and may touch the menu; the
        // timer keeps ticking while they are pending.
        _timer.Tick += async (_, _) =>
        {
            await RefreshAsync();
            await MaybeCheckForUpdatesAsync();
        };
        _timer.Start();

        _snipHotKey.Pressed += () =>
        {
            // BeginInvoke runs the snip on the UI thread, because the overlay and picker are
            // forms.
            _icon.ContextMenuStrip?.BeginInvoke(new Action(async () => await SnipAndSendAsync()));
        };
        // Registered after the Pressed handler is attached.
        _snipHotKey.Register();

        // Shows the menu at once, with no network wait; the refresh and the update check then run
        // without being awaited.
        RebuildMenu();
        _ = RefreshAsync();
        _ = MaybeCheckForUpdatesAsync();
    }

    private async Task RefreshAsync()
    {
        // When signed out, the server is not called and the menu shows the sign-in entry.
        if (!_oidc.IsSignedIn) { RebuildMenu(); return; }
        try
        {
            // _agents is replaced only when the call succeeds, so a failure keeps the previous
            // list on the menu.
            _agents = await _server.GetAgentsAsync(onlyActive: true);
            // People sync runs after the assignment, so if it throws, the new agent list still
            // shows.
            await _people.SyncAsync(_agents);
            Log.Info($"refresh: {_agents.Count} active agent(s)");
        }
        catch (Exception ex) { Log.Error("refresh failed (keeping last known)", ex); }
        RebuildMenu();
    }

    /// <summary>
    /// Builds the menu top to bottom: header, optional update entry, agent section, AirPlay toggle,
    /// snip, then fixed shortcuts, sign-out and exit. It touches controls, so callers run it on the
    /// UI thread.
    /// </summary>
    private void RebuildMenu()
    {
        var menu = _icon.ContextMenuStrip!;
        menu.Items.Clear();

        var version = UpdateChecker.CurrentVersion;
        var header = new ToolStripMenuItem(version is not null ? $"Agent Share v{version}" : "Agent Share") { Enabled = false };
        menu.Items.Add(header);
        menu.Items.Add(new ToolStripSeparator());

        // The install entry appears only when the last check found an update; a Required status
        // only changes its label.
        if (_update?.HasUpdate == true)
        {
            var label = _update.Status == UpdateStatus.Required
                ? "⬆ Påkrævet opdatering — installer nu"
                : "⬆ Opdatering klar — installer nu";
            menu.Items.Add(new ToolStripMenuItem(label, null,
                async (_, _) => await ApplyUpdateAsync()));
            menu.Items.Add(new ToolStripSeparator());
        }

        if (!_oidc.IsSignedIn)
        {
            menu.Items.Add(new ToolStripMenuItem("Log ind…", null, async (_, _) => await SignInAsync()));
        }
        else if (_agents.Count == 0)
        {
            menu.Items.Add(new ToolStripMenuItem("Ingen aktive agenter") { Enabled = false });
        }
        else
        {
            foreach (var a in _agents)
            {
                // Only "online" and "idle" get colored dots; any other status, null included, gets
                // the white dot.
                var dot = a.Status == "online" ? "🟢" : a.Status == "idle" ? "🟡" : "⚪";
                var role = string.IsNullOrEmpty(a.Role) ? "" : $" — {a.Role}";
                var item = new ToolStripMenuItem($"{dot} {a.Name}{role}");
                // Each foreach iteration has its own variable, so each entry's handler sends to
                // its own agent.
                item.Click += async (_, _) => await QuickMessageAsync(a);
                menu.Items.Add(item);
            }
        }

        // The AirPlay entry needs sign-in and a found receiver binary, and it toggles between
        // start and stop on IsRunning.
        if (_oidc.IsSignedIn && AirplayReceiver.BinaryPath() is not null)
        {
            menu.Items.Add(new ToolStripSeparator());
            if (_airplay.IsRunning)
                menu.Items.Add(new ToolStripMenuItem("⏹ Stop skærmmodtagelse", null, (_, _) => StopAirplay()));
            else
                menu.Items.Add(new ToolStripMenuItem("📺 Modtag iPhone-skærm", null, async (_, _) => await StartAirplayAsync()));
        }

        if (_oidc.IsSignedIn)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("📸 Klip skærm → agent  (Ctrl+Alt+S)", null,
                async (_, _) => await SnipAndSendAsync()));
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Åbn Agent Share…", null, (_, _) => OpenPwa()));
        menu.Items.Add(new ToolStripMenuItem("Åbn logmappe…", null, (_, _) => Log.OpenFolder()));
        menu.Items.Add(new ToolStripMenuItem("Søg efter opdateringer…", null,
            async (_, _) => await CheckForUpdatesAsync(silent: false)));
        if (_oidc.IsSignedIn)
            menu.Items.Add(new ToolStripMenuItem("Log ud", null, async (_, _) => await SignOutAsync()));
        menu.Items.Add(new ToolStripMenuItem("Afslut", null, (_, _) => ExitApp()));
    }

    // ---------------------------------------------------------------- send from agent menu

    private async Task QuickMessageAsync(AgentDto agent)
    {
        var text = Prompt.Show($"Send til {agent.Name}", "Skriv en kommando eller note:");
        // A canceled or blank prompt sends nothing and shows no balloon.
        if (string.IsNullOrWhiteSpace(text)) return;

        try
        {
            // On failure the balloon shows the exception message and nothing is logged.
            await _server.SendTextAsync(agent.Id, text, source: "Desktop");
            _icon.ShowBalloonTip(2000, "Agent Share", $"Sendt til {agent.Name} ✓", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            _icon.ShowBalloonTip(3000, "Agent Share", $"Fejl: {ex.Message}", ToolTipIcon.Error);
        }
    }

    // ---------------------------------------------------------------- update check / install

    /// <summary>Background check, throttled to the configured interval.</summary>
    private async Task MaybeCheckForUpdatesAsync()
    {
        // An interval of zero or less turns off background checks; the manual menu check still
        // works.
        if (_cfg.UpdateCheckIntervalHours <= 0) return;
        // With a 24-hour interval and a check 3 hours ago, this returns without checking.
        if (DateTime.UtcNow - _lastUpdateCheck < TimeSpan.FromHours(_cfg.UpdateCheckIntervalHours)) return;
        await CheckForUpdatesAsync(silent: true);
    }

    /// <param name="silent">Background check: no dialogs, only report status found.</param>
    private async Task CheckForUpdatesAsync(bool silent)
    {
        // Stamped before the await, so a timer tick during a slow check does not start a second
        // background check.
        _lastUpdateCheck = DateTime.UtcNow;
        var previous = _update;
        _update = await UpdateChecker.CheckAsync();
        RebuildMenu();

        if (_update.HasUpdate)
        {
            // Manual checks always show the balloon; silent ones show it only when the previous
            // result had no update or was null, so later ticks with the same pending update stay
            // quiet.
            if (!silent || previous?.HasUpdate != true)
            {
                // Clicking the balloon starts the confirmed install. The action is set after the
                // balloon shows, as closing a balloon it replaces clears the action.
                _icon.ShowBalloonTip(5000, "Agent Share", "En ny version er klar. Klik for at installere.", ToolTipIcon.Info);
                _onBalloonClick = () => _ = ApplyUpdateAsync();
            }
            return;
        }

        // Silent checks report nothing when there is no update or the check failed.
        if (silent) return;
        switch (_update.Status)
        {
            case UpdateStatus.NoUpdates:
                _icon.ShowBalloonTip(3000, "Agent Share", $"Du kører den nyeste version (v{UpdateChecker.CurrentVersion}).", ToolTipIcon.Info);
                break;
            case UpdateStatus.NoChannel:
                ShowNoChannelHelp();
                break;
            default:
                // NoUpdates and NoChannel have their own handling; every other status is shown as
                // a check error, with a fallback text when Detail is null.
                MessageBox.Show($"Kunne ikke tjekke for opdateringer:\n\n{_update.Detail ?? "ukendt fejl"}",
                    "Agent Share", MessageBoxButtons.OK, MessageBoxIcon.Error);
                break;
        }
    }

    /// <summary>Installed but off-channel → guide to the one-time manual migration, with the command ready.</summary>
    private void ShowNoChannelHelp()
    {
        var installerUrl = _cfg.AppInstallerUrl;
        // The command is built from the configured installer URL and shown in full, so the user
        // can run it even without copying.
        var cmd = $"Add-AppxPackage -AppInstallerFile {installerUrl}";
        var r = MessageBox.Show(
            "Denne installation er ikke koblet på opdateringskanalen, så den opdaterer aldrig af sig selv.\n\n" +
            "Kør denne kommando i PowerShell for at skifte over (dine data bevares):\n\n" +
            $"{cmd}\n\nVil du kopiere kommandoen til udklipsholderen?",
            "Agent Share", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (r == DialogResult.Yes)
        {
            // A clipboard failure is only logged; the dialog has already shown the command.
            try { Clipboard.SetText(cmd); } catch (Exception ex) { Log.Warn("clipboard copy failed: " + ex.Message); }
        }
    }

    /// <summary>User-confirmed install through the update checker.</summary>
    private async Task ApplyUpdateAsync()
    {
        var answer = MessageBox.Show(
            "Agent Share lukkes ned under opdateringen og skal startes igen bagefter (fra Start-menuen).\n\nInstaller nu?",
            "Agent Share", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;

        // The install only starts after the Yes answer; a false result shows the manual command
        // with the same installer URL.
        if (!await UpdateChecker.ApplyAsync(_cfg))
        {
            MessageBox.Show("Opdateringen kunne ikke installeres. Se logmappen for detaljer.\n\n" +
                            $"Du kan installere manuelt med:\nAdd-AppxPackage -AppInstallerFile {_cfg.AppInstallerUrl}",
                            "Agent Share", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ---------------------------------------------------------------- screen snip → agent

    private async Task SnipAndSendAsync()
    {
        if (_snipping) return; // a second Ctrl+Alt+S (or double-click) while selecting
        if (!_oidc.IsSignedIn)
        {
            _icon.ShowBalloonTip(2000, "Agent Share", "Log ind først for at dele.", ToolTipIcon.Warning);
            return;
        }

        // Set after the sign-in check, and the finally resets it on every exit from the try, early
        // returns included.
        _snipping = true;
        try
        {
            // Overlay → explicit server inbox, so the target appears in the PWA inbox.
            var png = SnipOverlay.CaptureRegion();
            // Null or empty bytes mean the selection was released without an area, so no inboxes
            // are loaded.
            if (png is null || png.Length == 0) return; // released without selecting

            List<InboxDto> inboxes;
            // Disabled inboxes are left out; a load failure is logged and shown separately from
            // upload errors.
            try { inboxes = (await _server.GetInboxesAsync()).Where(i => !i.Disabled).ToList(); }
            catch (Exception ex)
            {
                Log.Error("snip: inbox load failed", ex);
                _icon.ShowBalloonTip(3000, "Agent Share", $"Kunne ikke hente indbakker: {ex.Message}", ToolTipIcon.Error);
                return;
            }
            if (inboxes.Count == 0)
            {
                _icon.ShowBalloonTip(3000, "Agent Share", "Ingen indbakker at sende til.", ToolTipIcon.Warning);
                return;
            }

            var pick = InboxPicker.Show(png, inboxes, "Send skærmklip til…");
            if (pick is null) return; // canceled — nothing uploaded

            // Local time to the second, so two snips in the same second get the same file name.
            var filename = $"snip-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            using var ms = new MemoryStream(png);
            // A blank note is sent as null.
            await _server.SendFileToInboxAsync(pick.Inbox.Id, ms, filename, "image/png",
                string.IsNullOrWhiteSpace(pick.Note) ? null : pick.Note, source: "Desktop");
            _icon.ShowBalloonTip(2000, "Agent Share", $"Skærmklip sendt til {pick.Inbox.DisplayName} ✓", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Error("snip-and-send failed", ex);
            _icon.ShowBalloonTip(3000, "Agent Share", $"Fejl: {ex.Message}", ToolTipIcon.Error);
        }
        finally { _snipping = false; }
    }

    // ---------------------------------------------------------------- AirPlay receiver

    private async Task StartAirplayAsync()
    {
        try
        {
            await _airplay.StartAsync();
            // The rebuild runs only after StartAsync succeeds, so the entry switches to stop only
            // for a started receiver.
            RebuildMenu();
            _icon.ShowBalloonTip(4000, "Agent Share",
                $"Klar som AirPlay-skærm '{Environment.MachineName} (Agent Share)'.\n" +
                "På iPhone: Kontrolcenter → Skærmafspejling → vælg den.", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Error("airplay start failed", ex);
            MessageBox.Show($"Kunne ikke starte skærmmodtagelse:\n\n{ex.Message}",
                "Agent Share", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void StopAirplay()
    {
        _airplay.Stop();
        RebuildMenu();
        _icon.ShowBalloonTip(2000, "Agent Share", "Skærmmodtagelse stoppet.", ToolTipIcon.Info);
    }

    private async Task SignInAsync()
    {
        try
        {
            Log.Info("sign-in requested");
            // Order matters: people init and refresh come after the OIDC sign-in, and RefreshAsync
            // returns early unless signed in. Any step that throws skips the rest and shows the
            // issuer in the dialog.
            await _oidc.SignInAsync();
            await _people.InitializeAsync();
            await RefreshAsync();
            Log.Info("sign-in complete");
            _icon.ShowBalloonTip(2000, "Agent Share", "Logget ind ✓", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Error("sign-in failed", ex);
            MessageBox.Show("Login mislykkedes:\n\n" + ex.Message + "\n\nServer: " + _cfg.OidcIssuer,
                "Agent Share", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task SignOutAsync()
    {
        // The receiver is stopped before the tokens it asks for are dropped; errors while clearing
        // people data are ignored, so the local reset always completes.
        _airplay.Stop();
        _oidc.SignOut();
        try { await _people.ClearAsync(); } catch { }
        _agents.Clear();
        RebuildMenu();
    }

    private void OpenPwa()
    {
        Shell.Open(_cfg.PwaUrl);
    }

    private void ExitApp()
    {
        _airplay.Stop();
        _snipHotKey.Dispose();
        _timer.Stop();
        // Hiding the icon before Dispose takes it off the tray, and ExitThread then ends the
        // message loop for this context.
        _icon.Visible = false;
        _icon.Dispose();
        ExitThread();
    }

    private static Icon LoadIcon()
    {
        // Multi-resolution .ico from the Assets folder; the system application
        // icon is the fallback.
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            // Any error loading the file, like a missing file, falls back to the system
            // application icon.
            if (File.Exists(path)) return new Icon(path);
        }
        catch { }
        return SystemIcons.Application;
    }
}
