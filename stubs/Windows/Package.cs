// Stand-in for the Windows Runtime package identity and deployment (Package, PackageManager).
// Identity comes from an AppxManifest.xml beside the exe (none: Package.Current throws, as for an
// unpackaged process); the .appinstaller address the package was installed from is the first line
// of AppInstallerUri.txt beside the exe. The update check fetches that .appinstaller and compares
// its MainPackage version with the identity's; install fetches it and records the new version in
// the manifest as the installed one.
using System.Net.Http;
using System.Xml.Linq;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major, Minor, Build, Revision;
        internal static PackageVersion Parse(string s)
        {
            var v = Version.Parse(s);
            return new PackageVersion { Major = (ushort)v.Major, Minor = (ushort)v.Minor, Build = (ushort)Math.Max(0, v.Build), Revision = (ushort)Math.Max(0, v.Revision) };
        }
        internal Version ToVersion() => new(Major, Minor, Build, Revision);
    }

    public sealed class PackageId
    {
        internal PackageId(string name, PackageVersion version) { Name = name; Version = version; }
        public string Name { get; }
        public PackageVersion Version { get; }
        public string FullName => $"{Name}_{Version.ToVersion()}";
    }

    public sealed class AppInstallerInfo
    {
        internal AppInstallerInfo(Uri uri) => Uri = uri;
        public Uri Uri { get; }
    }

    public enum PackageUpdateAvailability { Unknown, NoUpdates, Available, Required, Error }

    public sealed class PackageUpdateAvailabilityResult
    {
        internal PackageUpdateAvailabilityResult(PackageUpdateAvailability a, Exception? e = null) { Availability = a; ExtendedError = e; }
        public PackageUpdateAvailability Availability { get; }
        public Exception? ExtendedError { get; }
    }

    public sealed class Package
    {
        internal static string ManifestPath => Path.Combine(AppContext.BaseDirectory, "AppxManifest.xml");
        internal static string AppInstallerFile => Path.Combine(AppContext.BaseDirectory, "AppInstallerUri.txt");

        private Package(PackageId id) => Id = id;
        public PackageId Id { get; }

        public static Package Current
        {
            get
            {
                if (!File.Exists(ManifestPath))
                    throw new InvalidOperationException("The process has no package identity.");
                var identity = XDocument.Load(ManifestPath).Descendants().First(e => e.Name.LocalName == "Identity");
                return new Package(new PackageId((string)identity.Attribute("Name")!, PackageVersion.Parse((string)identity.Attribute("Version")!)));
            }
        }

        public AppInstallerInfo? GetAppInstallerInfo() =>
            File.Exists(AppInstallerFile) ? new AppInstallerInfo(new Uri(File.ReadAllLines(AppInstallerFile)[0].Trim())) : null;

        public async Task<PackageUpdateAvailabilityResult> CheckUpdateAvailabilityAsync()
        {
            var info = GetAppInstallerInfo();
            if (info is null) return new(PackageUpdateAvailability.Unknown);
            try
            {
                var offered = await FetchOfferedVersionAsync(info.Uri);
                return new(offered > Id.Version.ToVersion() ? PackageUpdateAvailability.Available : PackageUpdateAvailability.NoUpdates);
            }
            catch (Exception ex) { return new(PackageUpdateAvailability.Error, ex); }
        }

        /// <summary>The MainPackage version an .appinstaller file offers.</summary>
        internal static async Task<Version> FetchOfferedVersionAsync(Uri uri)
        {
            using var http = new HttpClient();
            var doc = XDocument.Parse(await http.GetStringAsync(uri));
            return Version.Parse((string)doc.Descendants().First(e => e.Name.LocalName == "MainPackage").Attribute("Version")!);
        }
    }
}

namespace Windows.Management.Deployment
{
    using Windows.ApplicationModel;

    public enum AddPackageByAppInstallerOptions : uint { None = 0, ForceTargetAppShutdown = 64 }

    public sealed class PackageVolume { }

    public sealed class DeploymentResult
    {
        internal DeploymentResult(Exception? error) => ExtendedErrorCode = error;
        public Exception? ExtendedErrorCode { get; }
    }

    public sealed class PackageManager
    {
        public Package? FindPackageForUser(string userSecurityId, string packageFullName)
        {
            var p = Package.Current;
            return p.Id.FullName == packageFullName ? p : null;
        }

        public PackageVolume GetDefaultPackageVolume() => new();

        public async Task<DeploymentResult> AddPackageByAppInstallerFileAsync(Uri appInstallerFileUri, AddPackageByAppInstallerOptions options, PackageVolume targetVolume)
        {
            try
            {
                var version = await Package.FetchOfferedVersionAsync(appInstallerFileUri);
                var doc = XDocument.Load(Package.ManifestPath);
                doc.Descendants().First(e => e.Name.LocalName == "Identity").SetAttributeValue("Version", version.ToString());
                doc.Save(Package.ManifestPath);
                File.WriteAllText(Package.AppInstallerFile, appInstallerFileUri + Environment.NewLine);
                return new DeploymentResult(null);
            }
            catch (Exception ex) { return new DeploymentResult(ex); }
        }
    }
}
