// Stand-in for the Windows App SDK: the deployment manager the auto-initializer calls (always Ok)
// and the app-lifecycle activation. A start with --share-text, --share-url, --share-file or
// --share-bitmap on the command line is a share-target activation carrying that item, as the
// system's share broker would hand it in; any other start is a launch.
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime
{
    public enum DeploymentStatus { Unknown, Ok, PackageInstallRequired, PackageInstallFailed }

    public sealed class DeploymentInitializeOptions
    {
        public bool OnErrorShowUI { get; set; }
    }

    public sealed class DeploymentResult
    {
        public DeploymentResult(DeploymentStatus status, Exception extendedError) { Status = status; ExtendedError = extendedError; }
        public DeploymentStatus Status { get; }
        public Exception ExtendedError { get; }
    }

    public static class DeploymentManager
    {
        public static DeploymentResult Initialize(DeploymentInitializeOptions options) => new(DeploymentStatus.Ok, new Exception());
    }
}

namespace Microsoft.Windows.AppLifecycle
{
    using global::Windows.ApplicationModel.Activation;
    using global::Windows.ApplicationModel.DataTransfer;
    using global::Windows.ApplicationModel.DataTransfer.ShareTarget;
    using global::Windows.Storage;
    using global::Windows.Storage.Streams;

    public enum ExtendedActivationKind { Launch = 0, ShareTarget = 7 }

    public sealed class AppActivationArguments
    {
        internal AppActivationArguments(ExtendedActivationKind kind, object? data) { Kind = kind; Data = data; }
        public ExtendedActivationKind Kind { get; }
        public object? Data { get; }
    }

    public sealed class AppInstance
    {
        public static AppInstance GetCurrent() => new();

        public AppActivationArguments GetActivatedEventArgs()
        {
            var args = Environment.GetCommandLineArgs();
            for (var i = 1; i + 1 < args.Length; i++)
            {
                var view = new DataPackageView();
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--share-text": view.Set(StandardDataFormats.Text, value); break;
                    case "--share-url": view.Set(StandardDataFormats.WebLink, new Uri(value)); break;
                    case "--share-file": view.Set(StandardDataFormats.StorageItems, new IStorageItem[] { new StorageFile(value) }); break;
                    case "--share-bitmap": view.Set(StandardDataFormats.Bitmap, RandomAccessStreamReference.CreateFromFile(new StorageFile(value))); break;
                    default: continue;
                }
                return new(ExtendedActivationKind.ShareTarget, new ShareTargetActivatedEventArgs(new ShareOperation(view)));
            }
            return new(ExtendedActivationKind.Launch, null);
        }
    }
}
