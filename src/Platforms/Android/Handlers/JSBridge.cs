/*
 * Bridges page JavaScript and the app. An instance is exposed to the WebView, and its exported
 * methods pass link and download requests to the EZWebView control. They reach the control through
 * a weak reference to its handler, so the bridge does not keep the handler alive. The static
 * helpers handle file data. getBase64stringFromBlobUrl builds a javascript: URL that reads a blob
 * in the page and calls getBase64FromBlobData on the object named "Xamarin". That method decodes
 * the base64, writes the file to local app data and asks the system to open it. The bridge must be
 * registered under that same name for the callback to reach it.
 */
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Pdf;
using Android.OS;
using Android.Webkit;
using Android.Widget;
using FFImageLoading.Helpers;
using Java.Interop;
using Java.IO;
using Uri = Android.Net.Uri;

namespace GarreZo.Platforms.Android.Handlers
{
    public class JSBridge : Java.Lang.Object
    {
        /// <summary>
        /// Weak so that a WebView holding this bridge does not keep the handler alive.
        /// </summary>
        readonly WeakReference<EZWebViewHandler> _hybridWebViewRenderer;

        public JSBridge(EZWebViewHandler hybridRenderer)
        {
            _hybridWebViewRenderer = new WeakReference<EZWebViewHandler>(hybridRenderer);
        }

        /// <summary>
        /// Both attributes are needed for page JavaScript to see and call the method under this
        /// exact name.
        /// </summary>
        [Export]
        [global::Android.Webkit.JavascriptInterface]
        public void InvokeJSFunction(string link)
        {
            EZWebViewHandler hybridRenderer;
            
            // If the handler has been collected, the call is dropped silently.
            if (_hybridWebViewRenderer != null && _hybridWebViewRenderer.TryGetTarget(out hybridRenderer))
            {
                ((GarreZo.Controls.EZWebView)hybridRenderer.VirtualView).InvokeJSFunctionAction(link);
            }           
        }

        [Export]
        [global::Android.Webkit.JavascriptInterface]
        public void DownloadFile(string url)
        {
            EZWebViewHandler hybridRenderer;
     
            if (_hybridWebViewRenderer != null && _hybridWebViewRenderer.TryGetTarget(out hybridRenderer))
            {
                ((GarreZo.Controls.EZWebView)hybridRenderer.VirtualView).DownloadFile(url);
            }
        }

        /// <summary>
        /// The name is kept as-is because the injected script calls it by exactly this spelling.
        /// </summary>
        [Export]
        [global::Android.Webkit.JavascriptInterface]
        public void getBase64FromBlobData(string base64Data, string mimetype, string filename)
        {
            convertBase64stringToPdfAndStoreIt(base64Data, mimetype, filename);
        }

        public static string getBase64stringFromBlobUrl(string blobUrl, string mimetype, string filename)
        {
            if (blobUrl.StartsWith("blob"))
            {
                // The script GETs the blob as a Blob, and FileReader.readAsDataURL turns it into
                // "data:<type>;base64,<data>". That string is passed back with the MIME type and
                // file name. Responses other than status 200 produce no callback.
                return "javascript: var xhr = new XMLHttpRequest();" +
                        "xhr.open('GET', '" + EscapeJsString(blobUrl) + "', true);" +
                        "xhr.setRequestHeader('Content-type','text/plain');" +
                        "xhr.responseType = 'blob';" +
                        "xhr.onload = function(e) {" +
                        "        if (this.status == 200) {" +
                        "        var blobPdf = this.response;" +
                        "        var reader = new FileReader();" +
                        "        reader.readAsDataURL(blobPdf);" +
                        "        reader.onloadend = function() {" +
                        "            base64data = reader.result;" +
                        "            Xamarin.getBase64FromBlobData(base64data,'" + EscapeJsString(mimetype) + "','" + EscapeJsString(filename) + "');" +
                        "        }" +
                        "    }" +
                        "};" +
                        "xhr.send();";
            }
            // Any URL that is not a blob gets a script that only logs, so loading it changes
            // nothing on the page.
            return "javascript: console.log('It is not a Blob URL');";
        }

        private static string EscapeJsString(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again: it's becomes it\'s. A null value becomes "".
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Declared async void, so any failure is only logged here.
        /// </summary>
        public static async void convertBase64stringToPdfAndStoreIt(string base64String, string mimetype, string filename)
        {
            try
            {
                // A name is kept only if it ends with the MIME type's extension. If the helper
                // gives ".pdf", then "report.txt", null or "" all become "document.pdf".
                if (filename == null || filename.Equals("") || !filename.EndsWith(Common.Utils.GetExtensionFromMimeType(mimetype)))
                {
                    filename = "document" + Common.Utils.GetExtensionFromMimeType(mimetype);  //defualt
                }

                if (filename.Contains("/"))
                {
                    // Slashes are removed so Path.Combine cannot leave the target folder:
                    // "a/b.pdf" becomes "ab.pdf".
                    filename = filename.Replace("/", "");
                }

                byte[] pdfAsBytes = DecodeUrlBase64(base64String, mimetype);

                var filePath = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    filename);

                // A file of the same name is overwritten.
                System.IO.File.WriteAllBytes(filePath, pdfAsBytes);

                // Asks the system to open the saved file with an app that handles its type.
                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest
                {
                    File = new Microsoft.Maui.Storage.ReadOnlyFile(filePath)
                });


            }
            catch (Exception ex)
            {
                Common.Utils.LogError("Android.convertBase64stringToPdfAndStoreIt", ex);
            }
        }

        public static byte[] DecodeUrlBase64(String s, string mimetype)
        {
            // Only a prefix that matches the given MIME type exactly is removed. Any other prefix
            // stays in the string, and FromBase64String throws FormatException, which the caller
            // logs.
            s = s.Replace("data:" + mimetype + ";base64,", "");
            return Convert.FromBase64String(s);
        }
    }
}
