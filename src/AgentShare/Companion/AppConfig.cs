/*
 * Holds the companion's settings with their defaults and stores them as indented JSON in
 * config.json, in a per-user local app data folder. Load returns a fresh default object when the
 * file is missing, unreadable or invalid, and Save ignores write failures, so neither method
 * throws.
 */
using System.Text.Json;

namespace AgentShare.Companion;

/// <summary>
/// Companion settings, persisted as config.json.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// Strips every trailing slash, so "a/b//" becomes "a/b". The URLs built from this value
    /// therefore never start with a doubled slash.
    /// </summary>
    public string ApiBase => ServerBaseUrl.TrimEnd('/');
    public string PwaUrl => ApiBase;

    /// <summary>Default server URL. Trailing slash optional.</summary>
    public string ServerBaseUrl { get; set; } = "https://share.vendor.example";

    public string OidcIssuer { get; set; } = "https://login.vendor.example/realms/vendor";

    public string OidcClientId { get; set; } = "YOUR_OIDC_CLIENT_ID";

    public string OidcScopes { get; set; } = "openid profile email offline_access";

    /// <summary>Sync interval (seconds).</summary>
    public int SyncIntervalSeconds { get; set; } = 30;

    /// <summary>URL of the .appinstaller used by the updater.</summary>
    public string AppInstallerUrl { get; set; } = "https://vendor.example/install/agent-share/companion.appinstaller";

    /// <summary>How often to check for a newer build (hours).</summary>
    public int UpdateCheckIntervalHours { get; set; } = 6;

    /// <summary>
    /// Creates the folder on every access, so both Load and Save can assume it exists.
    /// </summary>
    private static string ConfigPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentShareCompanion");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "config.json");
        }
    }

    /// <summary>
    /// Indented output only affects how the file is laid out, not which values are written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static AppConfig Load()
    {
        try
        {
            // Properties missing from the file keep their initializer defaults, because the
            // deserializer first builds the object with the parameterless constructor. A JSON
            // literal null yields null here, which also falls back to defaults.
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
        }
        catch { /* fall through to defaults */ }
        return new AppConfig();
    }

    public void Save()
    {
        // ApiBase and PwaUrl have only getters, so they are written to the file but skipped when
        // it is read back.
        try { File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts)); } catch { }
    }
}
