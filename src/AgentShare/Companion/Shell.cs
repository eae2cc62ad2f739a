using System.Diagnostics;

namespace AgentShare.Companion;

/// <summary>
/// Opens a URL or folder with the user's default handler: shell-execute on Windows, xdg-open
/// elsewhere (Mono's shell-execute on Linux gives up before it calls xdg-open).
/// </summary>
public static class Shell
{
    public static void Open(string target)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
        else
            Process.Start(new ProcessStartInfo { FileName = "xdg-open", Arguments = $"\"{target}\"", UseShellExecute = false });
    }
}
