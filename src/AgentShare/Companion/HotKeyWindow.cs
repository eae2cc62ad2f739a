/*
 * Creates a hidden message-only window and, when Register is called, binds Ctrl+Alt+S to it. When
 * Windows sends the matching hotkey message, the window raises Pressed. Register needs the handle
 * made in the constructor, and it reports failure through its return value and a log entry rather
 * than an exception. Dispose unregisters the hotkey if registration succeeded and then destroys
 * the window (on Mono, lets it go).
 */
using System.Runtime.InteropServices;

namespace AgentShare.Companion;

/// <summary>
/// Message-only window that owns a global hotkey registration (Ctrl+Alt+S) while the companion runs.
/// </summary>
public sealed class HotKeyWindow : NativeWindow, IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// The id ties this registration to the wParam of incoming WM_HOTKEY messages and to the
    /// UnregisterHotKey call.
    /// </summary>
    private const int HotKeyId = 0xA511;

    [Flags]
    private enum Mods : uint
    {
        Alt = 0x0001,
        Control = 0x0002,
        Shift = 0x0004,
        Win = 0x0008,
        NoRepeat = 0x4000,
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// Records whether registration succeeded, so Dispose only unregisters what was actually
    /// registered.
    /// </summary>
    private bool _registered;

    /// <summary>Fired on the UI thread (the message window is created on it).</summary>
    public event Action? Pressed;

    public HotKeyWindow()
    {
        // HWND_MESSAGE on Windows: invisible, receives no broadcasts — exists purely to be the
        // WM_HOTKEY target. Mono's X11 driver can't parent to it (nor take a null Caption), so
        // there it is a hidden top-level window.
        var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        CreateHandle(new CreateParams { Caption = "", Parent = onWindows ? (nint)(-3) : IntPtr.Zero });
    }

    public bool Register()
    {
        // Ctrl+Alt+S, with MOD_NOREPEAT so holding the keys doesn't fire repeatedly.
        var mods = (uint)(Mods.Control | Mods.Alt | Mods.NoRepeat);
        const uint vkS = 0x53; // 'S'
        _registered = RegisterHotKey(Handle, HotKeyId, mods, vkS);
        if (!_registered)
            Log.Warn($"hotkey Ctrl+Alt+S not registered (err {Marshal.GetLastWin32Error()}) — already in use?");
        else
            Log.Info("hotkey Ctrl+Alt+S registered");
        return _registered;
    }

    protected override void WndProc(ref Message m)
    {
        // Checking the id as well means any other hotkey messages sent to this window are ignored.
        if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HotKeyId)
        {
            // Handler exceptions are logged instead of being allowed to escape into the window's
            // message processing.
            try { Pressed?.Invoke(); }
            catch (Exception ex) { Log.Error("hotkey handler threw", ex); }
        }
        // Every message, including the hotkey, is still passed on for default handling.
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        if (_registered)
        {
            try { UnregisterHotKey(Handle, HotKeyId); } catch { }
        }
        // The handle is destroyed after unregistering, because UnregisterHotKey needs that same
        // handle. Mono's X11 driver can only destroy the windows of controls, so there the handle
        // is let go and the hidden window ends with the process.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyHandle(); else ReleaseHandle();
    }
}
