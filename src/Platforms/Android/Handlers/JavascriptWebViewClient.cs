/*
 * Controls navigation and load results for the hybrid WebView. Play Store links go to the Play
 * Store app when it resolves, and to the system launcher otherwise. After each page load, the
 * cache mode is chosen from the URL, the constructor's script runs, and the current page's
 * WebPageViewModel stops showing busy. Connection failures while loading a "/postlogin" URL stop
 * the load and raise the handler's network error on the main thread. Below API 24 no URL loading
 * is overridden.
 */
using Android.Content;
using Android.Webkit;
using Android.OS;
using Trace = System.Diagnostics.Trace;
using GarreZo.ViewModels;

namespace GarreZo.Platforms.Android.Handlers
{
    public class JavascriptWebViewClient : WebViewClient
    {
        /// <summary>
        /// Evaluated after every finished page, including repeated loads of the same page.
        /// </summary>
        private readonly string _javascript;

        public event Action NetworkError;
        public JavascriptWebViewClient(string javascript)
        {
            _javascript = javascript;
        }

        public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, IWebResourceRequest request)
        {
            // Below API 24 false is returned, so WebView loads every URL itself.
            if (OperatingSystem.IsAndroidVersionAtLeast(24))
            {
                var crUrl = request.Url.ToString();
                if (crUrl != null && crUrl.Contains("play.google.com"))
                {
                    // If the URL is from Google Play, handle it separately
                    var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(crUrl));
                    // The intent is limited to the Play Store package; ResolveActivity returns
                    // null when no activity in that package can handle it.
                    intent.SetPackage("com.android.vending");
                    var pm = view.Context.PackageManager;
                    var installed = intent.ResolveActivity(pm) != null;

                    if (installed)
                    {
                        view.Context.StartActivity(intent);
                        return true;
                    }

                    // Play Store not installed - open in browser instead
                    
                    Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(crUrl));
                    // True on both branches, so WebView never loads the Play link itself.
                    return true;
                }

                // Other URLs follow the base WebViewClient behaviour.
                return base.ShouldOverrideUrlLoading(view, request);
            }

            return false;
        }


        public override async void OnPageFinished(global::Android.Webkit.WebView view, string url)
        {
            base.OnPageFinished(view, url);


            // The first matching branch wins. Both listed portal pages load with NoCache; a URL
            // containing "app.parentportal.example" sends WebView back one page. Every other page
            // resets to Default, because the cache mode stays on the WebView from page to page.
            if (url.Contains("Parent/EnrollOneTimeActivities"))
            {
                view.Settings.CacheMode = CacheModes.NoCache;
            }
            else if (url.Contains("ParentPortalFromAnotherApp.aspx/ParentPortalFromAnotherApp.aspx?"))
            {
                view.Settings.CacheMode = CacheModes.NoCache;

            }
            else if (url.Contains("app.parentportal.example"))
            {
                view.GoBack();
            }
            else 
            {
                view.Settings.CacheMode = CacheModes.Default;

            }


            // Runs after the cache choice, on every branch, including a page being left through
            // GoBack.
            view.EvaluateJavascript(_javascript, null);

            MainThread.BeginInvokeOnMainThread(async () =>
            {        
                // Takes the top of the first window's navigation stack; if its BindingContext is
                // not a WebPageViewModel, nothing changes.
                var currentPage = Microsoft.Maui.Controls.Application.Current?.Windows[0]?.Page?.Navigation?.NavigationStack?.LastOrDefault();
                var vm = currentPage?.BindingContext as WebPageViewModel;
                if (vm != null)
                {
                    vm.IsBusy = false; // Hide ActivityIndicator
                }
            });
        }

        /// <summary>
        /// The request-based overload is API 23+. Only a URL containing "/postlogin" (any case)
        /// with one of the listed connection errors triggers handling. ERR_TIMED_OUT on
        /// ".../PostLogin" stops loading; the same error on any other resource is ignored.
        /// Exceptions are swallowed.
        /// </summary>
        public override async void OnReceivedError(global::Android.Webkit.WebView view, IWebResourceRequest request, WebResourceError error)
        {
            try
            {
                if (OperatingSystem.IsAndroidVersionAtLeast(23))
                {                 
                    base.OnReceivedError(view, request, error);

                    var reqUrl = request?.Url?.ToString();
                    var reqErr = error.Description?.ToString();

                    if (!string.IsNullOrEmpty(reqUrl) && reqErr != null)
                    {
                        if (reqUrl.Contains("/postlogin", StringComparison.OrdinalIgnoreCase))
                        {
                            if (reqErr.Contains("net::ERR_CONNECTION_ABORTED")||
                                reqErr.Contains("net::ERR_TIMED_OUT")||
                                reqErr.Contains("net::ERR_ADDRESS_UNREACHABLE")||
                                reqErr.Contains("net::ERR_HTTP2_PROTOCOL_ERROR")||
                                reqErr.Contains("net::ERR_INTERNET_DISCONNECTED")||
                                reqErr.Contains("net::ERR_NAME_NOT_RESOLVED")
                                )
                            {
                                // Stopping the view and raising the error run on the main thread,
                                // where WebView and UI calls belong.
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    view?.StopLoading();
                                    EZWebViewHandler.RaiseNetworkError();
                                });
                            }
                        }

                    }

                }
            }
            catch (Exception)
            {
            }


        }

        /// <summary>
        /// Errors reported through this older overload get no handling here; the request-based
        /// overload above does that work.
        /// </summary>
        public override void OnReceivedError(global::Android.Webkit.WebView view, ClientError errorCode, string? description, string? failingUrl)
        {
            try
            {
                if (OperatingSystem.IsAndroidVersionAtLeast(23))
                {
                 
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
