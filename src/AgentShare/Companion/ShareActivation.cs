/*
 * Routes content received through the Windows share target to each listed inbox through the share
 * server client. For every target id it checks the shared package's formats in a fixed priority
 * (storage items, then bitmap, then web link, then text) and sends only the first format present.
 * Success or failure is then reported back to the share operation.
 */
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AgentShare.Companion;

public static class ShareActivation
{
    public static async Task HandleAsync(
        ShareOperation op, ShareServerClient server, IReadOnlyList<string> targets, string? note = null)
    {
        try
        {
            var data = op.Data;
            // The package is read again for each target, so every inbox gets its own stream; an
            // empty target list sends nothing but still reports completion.
            foreach (var id in targets)
            {
                if (data.Contains(StandardDataFormats.StorageItems))
                {
                    // Only files are sent; other storage items such as folders are skipped.
                    foreach (var item in await data.GetStorageItemsAsync())
                        if (item is StorageFile sf)
                        {
                            using var stream = await sf.OpenReadAsync();
                            using var input = stream.AsStreamForRead();
                            await server.SendFileToInboxAsync(id, input,
                                sf.Name, sf.ContentType, note: note, source: "Desktop");
                        }
                }
                else if (data.Contains(StandardDataFormats.Bitmap))
                {
                    var r = await data.GetBitmapAsync();
                    using var stream = await r.OpenReadAsync();
                    using var input = stream.AsStreamForRead();
                    // A bitmap carries no file name, so a fixed name and PNG content type are
                    // used.
                    await server.SendFileToInboxAsync(id, input,
                        "screenshot.png", "image/png", note: note, source: "Desktop");
                }
                else if (data.Contains(StandardDataFormats.WebLink))
                {
                    var uri = await data.GetWebLinkAsync();
                    await server.SendUrlAsync(id, uri.ToString(), note: note, source: "Desktop");
                }
                else if (data.Contains(StandardDataFormats.Text))
                {
                    await server.SendTextAsync(id, await data.GetTextAsync(), note: note, source: "Desktop");
                }
            }
            // Reported only once the content has been read for every target, since the source app
            // may be released after it.
            op.ReportDataRetrieved();
            Log.Info($"share routed to {targets.Count} inbox(es) OK");
            op.ReportCompleted();
        }
        catch (Exception ex)
        {
            Log.Error("share routing failed", ex);
            // ReportError sits in its own try so a failure there cannot escape the handler; sends
            // made before the exception may already have reached some inboxes.
            try { op.ReportError("Kunne ikke dele: " + ex.Message); } catch { }
        }
    }
}
