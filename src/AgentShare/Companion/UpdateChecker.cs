/*
 * Reads the running app's package identity to report its version, check for updates and apply them
 * through the Windows deployment APIs. CurrentVersion and OwnPackage return null when the process
 * has no package identity, so unpackaged runs log and fall back instead of throwing. CheckAsync
 * turns the package's update availability into an UpdateResult. ApplyAsync finds the .appinstaller
 * address through AppInstallerUri, re-adds it, and reports success as a bool.
 */
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace AgentShare.Companion;

public static class UpdateChecker
{
    public static string? CurrentVersion
    {
        get
        {
            try
            {
                var v = Package.Current.Id.Version;
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return null; } // packaged features need package identity
        }
    }

    // Prefers the .appinstaller address the install was made from; the config value
    // is the fallback when the package carries no app installer info.
    public static Uri? AppInstallerUri(AppConfig cfg)
    {
        try
        {
            // The null-conditional chain covers both a failed package lookup and a package with no
            // app installer info; either falls through to the config value.
            var info = OwnPackage()?.GetAppInstallerInfo();
            if (info?.Uri is not null) return info.Uri;
        }
        catch (Exception ex) { Log.Warn("appinstaller info unavailable: " + ex.Message); }

        // Only an absolute URL counts; a relative or empty config value yields null, which
        // ApplyAsync treats as nothing to apply.
        return Uri.TryCreate(cfg.AppInstallerUrl, UriKind.Absolute, out var u) ? u : null;
    }

    public static async Task<UpdateResult> CheckAsync()
    {
        try
        {
            var pkg = OwnPackage();
            if (pkg is null) return new UpdateResult(UpdateStatus.NoChannel);
            var res = await pkg.CheckUpdateAvailabilityAsync();
            Log.Info($"update check: {res.Availability}");
            // Unknown is reported as NoChannel, like a missing package, while any value outside
            // the four listed cases becomes Failed with the extended error message, if there is
            // one.
            return res.Availability switch
            {
                PackageUpdateAvailability.NoUpdates => new UpdateResult(UpdateStatus.NoUpdates),
                PackageUpdateAvailability.Available => new UpdateResult(UpdateStatus.Available),
                PackageUpdateAvailability.Required => new UpdateResult(UpdateStatus.Required),
                PackageUpdateAvailability.Unknown => new UpdateResult(UpdateStatus.NoChannel),
                _ => new UpdateResult(UpdateStatus.Failed, res.ExtendedError?.Message),
            };
        }
        catch (Exception ex)
        {
            Log.Error("update check failed", ex);
            return new UpdateResult(UpdateStatus.Failed, ex.Message);
        }
    }

    // Re-applies the feed's .appinstaller with ForceTargetAppShutdown, so the
    // deployment may shut this process down.
    public static async Task<bool> ApplyAsync(AppConfig cfg)
    {
        var uri = AppInstallerUri(cfg);
        if (uri is null) { Log.Warn("update apply: no appinstaller uri"); return false; }
        try
        {
            Log.Info($"update apply: re-adding {uri} (this process is about to be shut down)");
            var manager = new PackageManager();
            var result = await manager.AddPackageByAppInstallerFileAsync(
                uri, AddPackageByAppInstallerOptions.ForceTargetAppShutdown, manager.GetDefaultPackageVolume());
            // A finished deployment can still carry an error code, so success depends on
            // ExtendedErrorCode rather than on the await simply returning.
            if (result.ExtendedErrorCode is not null)
            {
                Log.Error("update apply failed", result.ExtendedErrorCode);
                return false;
            }
            Log.Info("update apply: completed");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("update apply failed", ex);
            return false;
        }
    }

    private static Package? OwnPackage()
    {
        try
        {
            // An empty user id selects the current user. Any failure, including missing package
            // identity, is logged and gives null.
            return new PackageManager().FindPackageForUser(string.Empty, Package.Current.Id.FullName);
        }
        catch (Exception ex) { Log.Warn("own package lookup failed: " + ex.Message); return null; }
    }
}
