// Stand-in for the Windows Runtime share-target types (ShareOperation, DataPackageView,
// StandardDataFormats), storage files and random-access streams. The share operation prints
// what it is told, as the system's share broker would see it, and once told the data has been
// retrieved, lets the source app go: the shared content can no longer be read.
namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        Stream Stream { get; }
        string ContentType { get; }
    }

    internal sealed class FileStreamWithContentType : IRandomAccessStreamWithContentType
    {
        public FileStreamWithContentType(string path, string contentType)
        {
            Stream = File.OpenRead(path);
            ContentType = contentType;
        }
        public Stream Stream { get; }
        public string ContentType { get; }
        public void Dispose() => Stream.Dispose();
    }

    public sealed class RandomAccessStreamReference
    {
        private readonly Uri _uri;
        private RandomAccessStreamReference(Uri uri) => _uri = uri;
        public static RandomAccessStreamReference CreateFromUri(Uri uri) => new(uri);
        public static RandomAccessStreamReference CreateFromFile(global::Windows.Storage.StorageFile file) => new(new Uri(file.Path));

        /// <summary>Opens a file: URI; other schemes (ms-appx) have no file here.</summary>
        public Task<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            Task.FromResult<IRandomAccessStreamWithContentType>(
                new FileStreamWithContentType(_uri.LocalPath, global::Windows.Storage.StorageFile.ContentTypeOf(_uri.LocalPath)));
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IRandomAccessStreamWithContentType s) => s.Stream;
    }
}

namespace Windows.Storage
{
    using Windows.Storage.Streams;

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    public sealed class StorageFolder : IStorageItem
    {
        public StorageFolder(string path) => Path = path;
        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }
    }

    public sealed class StorageFile : IStorageItem
    {
        public StorageFile(string path) => Path = System.IO.Path.GetFullPath(path);
        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }
        public string ContentType => ContentTypeOf(Path);

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            Task.FromResult<IRandomAccessStreamWithContentType>(new FileStreamWithContentType(Path, ContentType));

        internal static string ContentTypeOf(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".txt" => "text/plain",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream",
        };
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    using Windows.Storage;
    using Windows.Storage.Streams;

    public static class StandardDataFormats
    {
        public const string Text = "Text";
        public const string WebLink = "UniformResourceLocatorW";
        public const string Bitmap = "Bitmap";
        public const string StorageItems = "Shell IDList Array";
    }

    /// <summary>The shared content: one value per format.</summary>
    public sealed class DataPackageView
    {
        private readonly Dictionary<string, object> _items = new();
        private bool _released;
        public void Set(string format, object value) => _items[format] = value;
        public bool Contains(string format) => Items().ContainsKey(format);
        private Task<T> Get<T>(string format) => Task.FromResult((T)Items()[format]);

        /// <summary>After the data is reported retrieved, the source app may be gone.</summary>
        internal void Release() => _released = true;
        private Dictionary<string, object> Items() =>
            _released ? throw new InvalidOperationException("the source app has been released") : _items;

        public Task<string> GetTextAsync() => Get<string>(StandardDataFormats.Text);
        public Task<Uri> GetWebLinkAsync() => Get<Uri>(StandardDataFormats.WebLink);
        public Task<RandomAccessStreamReference> GetBitmapAsync() => Get<RandomAccessStreamReference>(StandardDataFormats.Bitmap);
        public Task<IReadOnlyList<IStorageItem>> GetStorageItemsAsync() => Get<IReadOnlyList<IStorageItem>>(StandardDataFormats.StorageItems);
    }
}

namespace Windows.ApplicationModel.DataTransfer.ShareTarget
{
    public sealed class ShareOperation
    {
        public ShareOperation(DataPackageView data) => Data = data;
        public DataPackageView Data { get; }
        public void ReportDataRetrieved()
        {
            Console.WriteLine("share: data retrieved");
            Data.Release();
        }
        public void ReportCompleted() => Console.WriteLine("share: completed");
        public void ReportError(string value) => Console.WriteLine("share: error: " + value);
    }
}

namespace Windows.ApplicationModel.Activation
{
    public sealed class ShareTargetActivatedEventArgs
    {
        public ShareTargetActivatedEventArgs(DataTransfer.ShareTarget.ShareOperation op) => ShareOperation = op;
        public DataTransfer.ShareTarget.ShareOperation ShareOperation { get; }
    }
}
