using System;
using System.Threading.Tasks;
using GarreZo.Common;
using Microsoft.Maui;
using Microsoft.Maui.Dispatching;

namespace GarreZo.Controls
{
    public class JavaScriptActionEventArgs : EventArgs
    {
        public string Payload { get; private set; }

        public JavaScriptActionEventArgs(string payload)
        {
            Payload = payload;
        }
    }

    /// <summary>
    /// WebView whose messages to the app all go through one registered callback.
    /// </summary>
    public class EZWebView : WebView, IHybridWebView
    {
        Action<string> _displayJSTextAction;

        public event EventHandler<EvaluateJavaScriptAsyncRequest> RequestEvaluateJavaScript;

        public EZWebView()
        {
        }

        // --- wrap AndroidWebKit (avoids direct Android namespace exposure) ---
        public bool EZCanGoBack =>
#if ANDROID
            (Handler?.PlatformView as global::Android.Webkit.WebView)?.CanGoBack() == true;
#else
            false;
#endif

        /// <summary>
        /// Like EZCanGoBack, this does nothing until a handler has attached an Android WebView.
        /// </summary>
        public void EZGoBack()
        {
#if ANDROID
            if (Handler?.PlatformView is global::Android.Webkit.WebView wv)
                wv.GoBack();
#endif
        }

        // --- async JS bridge (does not override base) ---
        public async Task EvaluateJavaScriptAsync(EvaluateJavaScriptAsyncRequest request)
        {
            // Raises the event on a thread-pool thread, so subscribers must marshal to the UI
            // thread themselves. The task completes when they return.
            await Task.Run(() => RequestEvaluateJavaScript?.Invoke(this, request));
        }
        
        /// <summary>
        /// Hides WebView's own method, which the handler does not serve, so every script the app
        /// runs takes the request path above. The handler returns no result.
        /// </summary>
        public new async Task<string> EvaluateJavaScriptAsync(string script)
        {
            await EvaluateJavaScriptAsync(new EvaluateJavaScriptAsyncRequest(script));
            return null;
        }

        public void Cleanup()
        {
            _displayJSTextAction = null;
        }
      
         /// <summary>
         /// Hides the base Source but reads and writes the same SourceProperty, so bindings to
         /// either stay in sync.
         /// </summary>
         public WebViewSource Source
        {
            get => (WebViewSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>
        /// Only one callback is kept. A later registration replaces it, and Cleanup clears it.
        /// </summary>
        public void RegisterDisplayJSTextAction(Action<string> callback)
        {
            _displayJSTextAction = callback;
        }

        public void InvokeJSFunctionAction(string text)
        {
            _displayJSTextAction?.Invoke(text);
        }


        /// <summary>
        /// Callers tell messages apart by prefix: "BACK_BUTTON_" plus action, "DOWNLOAD " plus url,
        /// or raw text.
        /// </summary>
        public void SetBackButton(string action)
        {
            _displayJSTextAction?.Invoke("BACK_BUTTON_" + action);
        }


        public void DownloadFile(string url)
        {
            _displayJSTextAction?.Invoke("DOWNLOAD " + url);
        }


        public void DownloadBlob(string url)
        {
            // Runs on the UI thread. The returned task is not awaited, so callers don't wait for
            // the script.
            this.Dispatcher.DispatchAsync(async () =>
            {
                return await this.EvaluateJavaScriptAsync("DownloadBlobFile('" + url + "')");
            });
        }

        // Events
        public event EventHandler LoadingStart;
        public event EventHandler LoadingFinished;

        /// <summary>
        /// Handlers must cast EventArgs to EZWebViewEventArgs to read the loaded URL.
        /// </summary>
        public  void InvokeCompleted(string url)
        {
            if (LoadingFinished != null)
            {
                EZWebViewEventArgs args = new EZWebViewEventArgs();
                args.URL = url;

                LoadingFinished.Invoke(this, args);
            }

        }

        public  void InvokeStarted()
        {
            // Args are null, so handlers must not read them.
            if (LoadingStart != null)
                LoadingStart.Invoke(this, null);
        }

    }


    public class EZWebViewEventArgs : EventArgs
    {
        public string URL;
    }
}
