/*
 * Handles WebView downloads by three routes. Blob URLs are read back inside the page through
 * JavaScript injected with LoadUrl, which returns the data as base64 through JSBridge. URLs
 * containing "base64" are decoded and saved directly. Any other URL is queued with the Android
 * DownloadManager into the app's external Downloads folder. webView must be set before a blob
 * download arrives, because only the blob route uses it. Any exception on any route is logged and
 * not thrown back into WebView.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Webkit;
using Environment = System.Environment;
using String = Java.Lang.String;
using Uri = Android.Net.Uri;

namespace GarreZo.Platforms.Android.Handlers
{
    public class CustomDownloadListener : Java.Lang.Object, IDownloadListener
    {
        public Context context;
        public global::Android.Webkit.WebView webView;

        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            try
            {
                // A blob URL exists only in the page's JavaScript context, so the data has to be
                // fetched there and not by DownloadManager.
                if (url.StartsWith("blob"))
                {
                    var filename = "";
                    try
                    {
                        filename = url.Split('#')[1]; // For Blob files
                        url = url.Split('#')[0];    // For Blob files
                    }
                    catch (Exception) { }

                    // Creating JavascriptInterface to get the result from WebView and convert base64 string into PDF
                    webView.LoadUrl(JSBridge.getBase64stringFromBlobUrl(url, mimetype, filename));
                }
                else if (url.Contains("base64"))
                {
                    // The whole data URL is passed on; DecodeUrlBase64 strips its
                    // "data:<mimetype>;base64," prefix, and the empty name selects the default
                    // file name.
                    JSBridge.convertBase64stringToPdfAndStoreIt(url, mimetype, "");
                }
                else
                {
                    // No need to create javascriptInterface, as no base64 data is here, also only small string is visible
                    DownloadManager.Request request = new DownloadManager.Request(Uri.Parse(url));

                    // Below API 29 the file is also handed to the media scanner; the notification
                    // setting is the same on every path.
                    if (OperatingSystem.IsAndroidVersionAtLeast(29))
                    {
                        request.SetNotificationVisibility(global::Android.App.DownloadVisibility.VisibleNotifyCompleted);
                    }
                    else
                    {
                        request.AllowScanningByMediaScanner();
                        request.SetNotificationVisibility(global::Android.App.DownloadVisibility.VisibleNotifyCompleted);
                    }

                    request.SetNotificationVisibility(global::Android.App.DownloadVisibility.VisibleNotifyCompleted);

                    string directory = FileSystem.AppDataDirectory + "/download";
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // GuessFileName builds the file name from Content-Disposition, the URL and the
                    // MIME type, and the file lands in the app-specific external Downloads
                    // directory.
                    request.SetDestinationInExternalFilesDir(global::Android.App.Application.Context, global::Android.OS.Environment.DirectoryDownloads, URLUtil.GuessFileName(url, contentDisposition, mimetype));
                    DownloadManager downloadManager = (DownloadManager)global::Android.App.Application.Context.GetSystemService(Context.DownloadService);
                    downloadManager.Enqueue(request);
                }
            }
            catch (Exception ex)
            {
                Common.Utils.LogError("Android.OnDownloadStart", ex);
            }
        }


    }
}
