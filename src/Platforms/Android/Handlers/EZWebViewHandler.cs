/*
 * Connects a cross-platform hybrid web view to a native Android WebView. CreatePlatformView builds
 * and configures the native view, attaches a JavaScript bridge exposed to pages as "Xamarin",
 * client classes and a download listener, then starts a once-a-day purge of cache, cookies and web
 * storage. ConnectHandler loads the virtual view's initial source and subscribes to
 * script-evaluation requests, which are posted through a synchronization context captured at
 * construction. DisconnectHandler unsubscribes and disposes the bridge. A static event lets other
 * code signal network errors on the main thread.
 */
using GarreZo.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;
using Java.Interop;
using Android.Webkit;
using Android.OS;
using static Android.Webkit.WebView;
using WebView = Android.Webkit.WebView;
using Microsoft.Maui;
using GarreZo.Common;
using GarreZo.Services;
using Activity = Android.App.Activity;
using Newtonsoft.Json;
using GarreZo.Models.SQLite;

namespace GarreZo.Platforms.Android.Handlers
{
    public class EZWebViewHandler : ViewHandler<IHybridWebView, WebView>
    {
        private const string JAVASCRIPT_FUNCTION = "function InvokeJSFunction(text) {Xamarin.InvokeJSFunction(text); }\r\n        \r\n        function documentScanned(base64Data,id) {\r\n                \r\n                 try{\r\n                    var contentType = 'application/pdf';\r\n                    var sliceSize = 1024;\r\n                    var byteCharacters = atob(base64Data);\r\n                    var bytesLength = byteCharacters.length;\r\n                    var slicesCount = Math.ceil(bytesLength / sliceSize);\r\n                    var byteArrays = new Array(slicesCount);\r\n\r\n                    for (var sliceIndex = 0; sliceIndex < slicesCount; ++sliceIndex) {\r\n                        var begin = sliceIndex * sliceSize;\r\n                        var end = Math.min(begin + sliceSize, bytesLength);\r\n\r\n                        var bytes = new Array(end - begin);\r\n                        for (var offset = begin, i = 0; offset < end; ++i, ++offset) {\r\n                            bytes[i] = byteCharacters[offset].charCodeAt(0);\r\n                        }\r\n                        byteArrays[sliceIndex] = new Uint8Array(bytes);\r\n                    }\r\n                    var urlBlob = window.URL.createObjectURL(new Blob(byteArrays, { type: contentType }));\r\n                        document.getElementById(id).name=urlBlob;\r\n                        document.getElementById(id).click();\r\n                    }catch(err){alert(err.message);}\r\n                }\r\n                ";
        private JSBridge jsBridgeHandler;
        /// <summary>
        /// Shared by all handler instances: each constructor overwrites it, and CreatePlatformView
        /// fills it only while it is still null. Script evaluation posts through it.
        /// </summary>
        static SynchronizationContext sync;
        public static event Action NetworkErrorOccurred;
        /// <summary>
        /// Static so code outside the handler can raise it; subscribers run on the main thread, so
        /// they may touch UI.
        /// </summary>
        public static void RaiseNetworkError()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                NetworkErrorOccurred?.Invoke();
            });
        }

        /// <summary>
        /// Captures the constructing thread's synchronization context; if that thread has none,
        /// sync stays null until CreatePlatformView tries again.
        /// </summary>
        public EZWebViewHandler() : base(EZWebViewMapper)
        {
            sync = SynchronizationContext.Current;
        }

        protected override WebView CreatePlatformView()
        {
            var webView = new WebView(Context);

            try
            {
                sync = sync ?? SynchronizationContext.Current;
                jsBridgeHandler = new JSBridge(this);
                // The client gets a javascript: URL defining InvokeJSFunction, which forwards text
                // to the bridge registered as Xamarin below, and documentScanned, which decodes
                // base64 in 1024-character slices into a PDF Blob, sets its object URL as the name
                // of the element with the given id and clicks it; errors show as an alert. For
                // example, 2500 decoded bytes give ceil(2500/1024) = 3 slices of 1024, 1024 and
                // 452.
                webView.SetWebViewClient(new JavascriptWebViewClient(@"javascript: function InvokeJSFunction(text) {Xamarin.InvokeJSFunction(text); }
        
        function documentScanned(base64Data,id) {
                
                 try{
                    var contentType = 'application/pdf';
                    var sliceSize = 1024;
                    var byteCharacters = atob(base64Data);
                    var bytesLength = byteCharacters.length;
                    var slicesCount = Math.ceil(bytesLength / sliceSize);
                    var byteArrays = new Array(slicesCount);

                    for (var sliceIndex = 0; sliceIndex < slicesCount; ++sliceIndex) {
                        var begin = sliceIndex * sliceSize;
                        var end = Math.min(begin + sliceSize, bytesLength);

                        var bytes = new Array(end - begin);
                        for (var offset = begin, i = 0; offset < end; ++i, ++offset) {
                            bytes[i] = byteCharacters[offset].charCodeAt(0);
                        }
                        byteArrays[sliceIndex] = new Uint8Array(bytes);
                    }
                    var urlBlob = window.URL.createObjectURL(new Blob(byteArrays, { type: contentType }));
                        document.getElementById(id).name=urlBlob;
                        document.getElementById(id).click();
                    }catch(err){alert(err.message);}
                }
                "));
                // Pages reach this object as window.Xamarin; the name must match the one the
                // injected script calls.
                webView.AddJavascriptInterface(new JSBridge(this), "Xamarin");
                webView.SetWebChromeClient(new HybridWebChromeClient(Context));

                // The listener needs the context and view set before it is registered, since
                // downloads can start as soon as a page loads.
                var listener = new CustomDownloadListener();
                listener.context = Context;
                listener.webView = webView;

                webView.SetDownloadListener(listener);

                // The app cache path is applied only on API levels 21 to 29.
                if (OperatingSystem.IsAndroidVersionAtLeast(21) && !OperatingSystem.IsAndroidVersionAtLeast(30))
                {
                    webView.Settings.SetAppCachePath(Context.CacheDir.AbsolutePath);
                }

                webView.Settings.CacheMode = global::Android.Webkit.CacheModes.Default;
                webView.Settings.DatabaseEnabled = true;
                webView.Settings.DomStorageEnabled = true;
                webView.Settings.UseWideViewPort = true;
                webView.Settings.LoadWithOverviewMode = true;
                webView.Settings.JavaScriptEnabled = true;
                webView.Settings.SetSupportMultipleWindows(false);

                // cacheDate is async void, so this returns before the purge finishes; its
                // exceptions are handled inside it.
                cacheDate();
            }
            catch (Exception ex)
            {
                // Setup failures are only logged; the possibly partly configured view is still
                // returned.
                Utils.LogError("Android.webview.CreatePlatformView", ex);
            }
            return webView;
        }


        /// <summary>
        /// Purges when the "cached_date" entry is missing, unparsable or more than a day older than
        /// now, then stores the current time in round-trip "o" format so the next check parses it
        /// exactly. Example: stored yesterday 10:00, now today 11:00, so it is older than now minus
        /// one day and the purge runs. Errors are swallowed.
        /// </summary>
        public async void cacheDate()
        {
            try
            {
                string date = await SecureStorage.Default.GetAsync("cached_date");
                DateTime storedDate;
                if (!DateTime.TryParse(date, null, System.Globalization.DateTimeStyles.RoundtripKind, out storedDate) || storedDate < DateTime.Now.AddDays(-1))
                {
                    var webview = new WebView(Context);
                    // The WebView cache is per application, so clearing it through a fresh
                    // instance also clears it for the displayed view; true removes disk files too.
                    webview.ClearCache(true);
                    var cookieMgr = global::Android.Webkit.CookieManager.Instance;
                    cookieMgr.RemoveAllCookies(null);
                    // Flush writes the cookie removal to persistent storage.
                    cookieMgr.Flush();
                    global::Android.Webkit.WebStorage.Instance.DeleteAllData();
                    await SecureStorage.Default.SetAsync("cached_date", DateTime.Now.ToString("o"));
                }
            }
            catch (Exception)
            {

            }
        }

        protected override void ConnectHandler(WebView platformView)
        {
            base.ConnectHandler(platformView);

            if (VirtualView.Source != null)
                LoadSource(VirtualView.Source, PlatformView);

            VirtualView.RequestEvaluateJavaScript += VirtualView_RequestEvaluateJavaScript;
            // A fixed 100 percent text zoom keeps page text at its own size whatever the system
            // font scale.
            platformView.Settings.TextZoom = 100;
        }
        private void VirtualView_RequestEvaluateJavaScript(object? sender, EvaluateJavaScriptAsyncRequest e)
        {
            // Posts to the captured context so EvaluateJavascript runs on the view's thread; the
            // null callback discards the script's result.
            sync.Post(o =>
            {
                PlatformView.EvaluateJavascript(e.Script, null);
            }, null);
        }

        protected override void DisconnectHandler(WebView platformView)
        {
            // Unsubscribes before base disconnect, while VirtualView is still available.
            VirtualView.RequestEvaluateJavaScript -= VirtualView_RequestEvaluateJavaScript;
            base.DisconnectHandler(platformView);

            // Null-conditional because CreatePlatformView may have failed before creating the
            // bridge.
            jsBridgeHandler?.Dispose();
            jsBridgeHandler = null;
        }

        static void LoadSource(WebViewSource source, WebView control)
        {
            try
            {
                // HTML loads with its base URL so relative links resolve; other source types are
                // ignored and load errors swallowed.
                if (source is HtmlWebViewSource html)
                {
                    control.LoadDataWithBaseURL(html.BaseUrl, html.Html, null, "charset=UTF-8", null);
                }
                else if (source is UrlWebViewSource url)
                {
                    control.LoadUrl(url.Url);
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds no mappings beyond the base ViewMapper; the source is loaded in ConnectHandler
        /// instead.
        /// </summary>
        public static PropertyMapper<IHybridWebView, EZWebViewHandler> EZWebViewMapper = new PropertyMapper<IHybridWebView, EZWebViewHandler>(ViewMapper)
        {

        };
    }
}
