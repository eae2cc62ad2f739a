/*
 * Runs the agent-share console tool from the program folder as a hidden child process in airplay
 * mode. The configured server address and an access token from the supplied delegate are passed in
 * as environment variables. StartAsync returns at once while a child is still running, and Stop
 * clears the tracked process before killing it. The child's exit is logged and
 * then forwarded through Exited.
 */
using System.Diagnostics;

namespace AgentShare.Companion;

/// <summary>
/// Optional tray feature: run the agent-share CLI in <c>airplay</c> mode as a child process.
///
/// The child is a console binary in the same folder as the companion. We inject the companion's
/// configured server and current access token as env vars so a logged-in companion implies a
/// logged-in CLI.
/// </summary>
public sealed class AirplayReceiver
{
    private readonly AppConfig _cfg;
    private readonly Func<Task<string?>> _accessToken;
    /// <summary>
    /// Stays null until a start succeeds, and Stop sets it back to null.
    /// </summary>
    private Process? _proc;

    public AirplayReceiver(AppConfig cfg, Func<Task<string?>> accessTokenProvider)
    {
        _cfg = cfg;
        _accessToken = accessTokenProvider;
    }

    /// <summary>
    /// True only while a tracked process has not exited. An exited child stays tracked until Stop
    /// runs or a new start replaces it.
    /// </summary>
    public bool IsRunning => _proc is { HasExited: false };

    /// <summary>Fired (on a thread-pool thread) when the child exits.</summary>
    public event Action? Exited;

    /// <summary>
    /// Returns null when the executable is not next to the companion's own binaries. StartAsync
    /// turns that null into an exception.
    /// </summary>
    public static string? BinaryPath()
    {
        var p = Path.Combine(AppContext.BaseDirectory, "agent-share.exe");
        return File.Exists(p) ? p : null;
    }

    /// <summary>
    /// Throws FileNotFoundException when the binary is missing and InvalidOperationException when
    /// no token is available. Because of ConfigureAwait(false), the steps after the token await may
    /// run on a thread-pool thread.
    /// </summary>
    public async Task StartAsync()
    {
        if (IsRunning) return;

        var bin = BinaryPath()
            ?? throw new FileNotFoundException("agent-share.exe ikke fundet ved siden af companion-appen.");
        var token = await _accessToken().ConfigureAwait(false)
            ?? throw new InvalidOperationException("Log ind først — der er ingen adgangstoken til at streame med.");

        // This is the same per-user folder that holds config.json. It is created if needed and
        // also serves as the child's working directory.
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AgentShareCompanion");
        Directory.CreateDirectory(dataDir);
        var keyPath = Path.Combine(dataDir, "airplay_key.bin");
        var logPath = Path.Combine(dataDir, "airplay.log");
        var name = Environment.MachineName + " (Agent Share)";

        var psi = new ProcessStartInfo
        {
            FileName = bin,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = dataDir,
        };
        // Each value is quoted, so the machine name and paths keep their spaces.
        psi.Arguments = $"airplay --name \"{name}\" --key \"{keyPath}\" --log \"{logPath}\"";
        // These entries replace any variables of the same name that the child would otherwise
        // inherit from this process.
        psi.Environment["AGENT_SHARE_SERVER"] = _cfg.ApiBase;
        psi.Environment["AGENT_SHARE_TOKEN"] = token;

        Log.Info($"airplay: starting receiver '{name}' → {_cfg.ApiBase}");
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // EnableRaisingEvents is required for this handler to fire, and the handler is attached
        // before Start so an early exit is still reported.
        proc.Exited += (_, _) =>
        {
            Log.Info($"airplay: receiver exited (code {SafeExitCode(proc)})");
            Exited?.Invoke();
        };
        if (!proc.Start()) throw new InvalidOperationException("Kunne ikke starte agent-share.exe.");
        // The process is tracked only after Start succeeds, so a failed launch leaves IsRunning
        // false.
        _proc = proc;
    }

    public void Stop()
    {
        var proc = _proc;
        // Clearing the field first means IsRunning reads false straight away, even if the kill
        // below fails.
        _proc = null;
        if (proc is null || proc.HasExited) return;
        try
        {
            Log.Info("airplay: stopping receiver");
            proc.Kill();
        }
        catch (Exception ex)
        {
            Log.Error("airplay: stop failed", ex);
        }
    }

    private static int SafeExitCode(Process p)
    {
        // Reading ExitCode can throw when the code is not available. In that case -1 is logged
        // instead.
        try { return p.ExitCode; } catch { return -1; }
    }
}
