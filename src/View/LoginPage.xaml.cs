using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Threading.Tasks;
using GarreZo.Common;
using GarreZo.ViewModels;
using GarreZo.Models.SQLite;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
#if ANDROID
using Android.Webkit;
#endif
using System.Diagnostics;
using GarreZo.Models;
using GarreZo.Services;

namespace GarreZo.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        private string ANDROID_ASSET_PREFIX = "file:///android_asset/";
        private LoginViewModel viewModel;
        private bool autoLogin = true;
        private bool fromNotificationClick;
        private bool webviewLoadFailed;
        private long lastPress;
        private bool isWebViewLoaded;
        public LoginPage()
        {
            // Builds the compiled layout; named elements exist only after this call.
            InitializeComponent();
        }

        public LoginPage(bool autoLogin, bool fromNotificationClick)
        {
            this.autoLogin = autoLogin;
            this.fromNotificationClick = fromNotificationClick;
            InitializeComponent();
            UpdateFeatures();
        }

        protected override async void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                entryPwd.Text = "";
                // The country code is derived from the base URL: the Canadian host gives "ca", and
                // any other host gives "us".
                Utils.SetSharedPreference("CountryCode", App.BASE_URL.Contains("ca.tracker.example") ? "ca" : "us");
                // A new view model is created on every appearance, so state such as overlays and
                // flags resets each time the page is shown.
                viewModel = new LoginViewModel(fromNotificationClick);
                viewModel.Navigation = Navigation;
                await viewModel.getFingerPrintAvailability();
                BindingContext = viewModel;
                viewModel.OnAppearing();
                if (autoLogin)
                {
                    // Biometric login is attempted only after fingerprint availability has been
                    // checked and the binding context has been set.
                    await viewModel.UseBiometricLogin();
                }
            }
            catch (Exception ex)
            {
                Utils.LogError("login page start", ex);
            }
        }

        private void OnShowOverlayClicked(object sender, EventArgs e)
        {
            viewModel.OverLay = true;
        }

        private void OnLanguageOverlayClicked(object sender, EventArgs e)
        {
            viewModel.NonpriorityLanguageoverLay = !viewModel.NonpriorityLanguageoverLay;
        }

        private void AccessiblityOverlayClose(object sender, EventArgs e)
        {
            viewModel.OverLay = false;
            viewModel.setAccessibility();
        }

        private void OverlayCancelRequest(object sender, EventArgs e)
        {
            viewModel.OverLay = false;
            viewModel.OptionalUpdatePopup = false;
            viewModel.RemindLaterFlag = false;
            viewModel.NonpriorityLanguageoverLay = false;
        }

        async private void OrganizationPage_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The button is disabled during the push so repeated taps cannot stack several
                // organisation pages.
                orgPageButton.IsEnabled = false;
                await this.Navigation.PushAsync(new OrganizationsPage(null, null));
                orgPageButton.IsEnabled = true;
            }
            catch (Exception)
            {
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Back must be pressed twice within 1000 ms to close; the first press only records the
            // time and is consumed by returning true. For example, presses at 5000 ms and 5600 ms
            // close the app, while presses at 5000 ms and 6200 ms do not.
            long currentTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            if (currentTime - lastPress > 1000)
            {
                lastPress = currentTime;
                return true;
            }
            else
            {
                clearNavigationStack();
                Process.GetCurrentProcess().CloseMainWindow();
                return base.OnBackButtonPressed();
            }
        }

        private void Button_MessageViewOpen_Clicked(object sender, EventArgs e)
        {
            if (Microsoft.Maui.Networking.Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                animateNotificationAsync(!viewModel.ShowMessages);
            }
            else
            {
                viewModel.showNetWorkError();
            }
        }

        private void btnMsgClose_Tapped(object sender, EventArgs e)
        {
            animateNotificationAsync(!viewModel.ShowMessages);
        }

        private async Task animateNotificationAsync(bool show)
        {
            if (show)
            {
                // A failed earlier load is retried by assigning a fresh source built from the view
                // model's URL before the panel slides in.
                if (webviewLoadFailed)
                {
                    await Microsoft.Maui.Controls.Application.Current.Dispatcher.DispatchAsync(async () =>
                    {
                        var htmlSource = new UrlWebViewSource();
                        htmlSource.Url = viewModel.MessageSource.Url;
                        webViewAlert.Source = htmlSource;
                    });
                }
                // The panel is first moved one width to the right, then made visible, then slid
                // back to zero over 250 ms, so it enters from the right edge.
                await viewMessage.TranslateTo(viewMessage.Width, 0, 250);
                viewModel.ShowMessages = show;
                await viewMessage.TranslateTo(0, 0, 250);
            }
            else
            {
                await viewMessage.TranslateTo(0, 0, 0);
                await viewMessage.TranslateTo(viewMessage.Width, 0, 250);
                viewModel.ShowMessages = show;
                // Closing scales the notification button to double size and back over 100 ms each,
                // pointing the user to where the panel can be reopened.
                await btnNotification.ScaleTo(2, 100);
                await btnNotification.ScaleTo(1, 100);
            }
        }

        private void btnShowPwd_Clicked(object sender, EventArgs e)
        {
            viewModel.HidePWD = !viewModel.HidePWD;
            // The cursor moves to the end of the text after toggling visibility, and falls back to
            // zero when the text is null.
            entryPwd.CursorPosition = entryPwd?.Text?.Length ?? 0;
            btnShowPwd.Source = viewModel.HidePWD ? "eye" : "eye_off";
        }

        private async void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            viewModel.progressCount += 1;
            isWebViewLoaded = true;
            // Alert navigations are counted toward a busy indicator; the third completed
            // navigation clears IsBusy and resets the count to zero, so the spinner stays up until
            // that many loads have finished.
            if (viewModel.progressCount >= 3)
            {
                viewModel.IsBusy = false;
                viewModel.progressCount = 0;
            }
            if ("Failure".Equals(e.Result.ToString()))
            {
                if (!viewModel.ShowMessages)
                {
                    viewModel.ShowMessages = false;
                }
                webviewLoadFailed = true;
            }
            else
            {
                webviewLoadFailed = false;
            }
            viewModel.AlertIsBusy = false;
        }

        private void webViewAlert_Navigating(object sender, WebNavigatingEventArgs args)
        {
            viewModel.AlertIsBusy = true;
            // Asset-relative links arrive with the asset prefix; stripping it reloads the alert
            // view with the bare path instead of following the prefixed URL.
            if (args.Url.StartsWith(ANDROID_ASSET_PREFIX))
            {
                webViewAlert.Source = args.Url.Replace(ANDROID_ASSET_PREFIX, "");
            }
            // Cookies and the platform cache are cleared on every navigation, so each alert load
            // starts with no stored session or cached content.
#if ANDROID
            var cookieManager = Android.Webkit.CookieManager.Instance;
            cookieManager.RemoveAllCookies(null);
            cookieManager.Flush();
            if (webViewAlert.Handler.PlatformView is Android.Webkit.WebView androidWebView)
            {
                androidWebView.ClearCache(true);
            }
#endif
            // The alert page itself and its not-found page load inside the view; returning here
            // leaves AlertIsBusy set, and the Navigated handler clears it once loading finishes.
            if (args.Url.Contains("loginalert") ||
                args.Url.Contains("invalid-url-404-page"))
            {
                return;
            }
            else if (isWebViewLoaded)
            {
                if (IsValidURL(args.Url))
                {
                    Launcher.OpenAsync(args.Url);
                }
                args.Cancel = true;
            }
            viewModel.AlertIsBusy = false;
        }

        private bool IsValidURL(string URL)
        {
            string Pattern = @"^(?:http(s)?:\/\/)?[\w.-]+(?:\.[\w\.-]+)+[\w\-\._~:/?#[\]@!\$&'\(\)\*\+,;=.]+$";
            Regex Rgx = new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return Rgx.IsMatch(URL);
        }

        public async void UpdateFeatures()
        {
            try
            {
                // The feature request and database work run off the UI thread. A failed status
                // code leaves the stored user unchanged, and any exception is only logged.
                await Task.Run(() =>
                {
                    UserLogin user = App.Database.GetCurrentUser();

                    HTTP httpRequest = new HTTP();
                    // A user with no stored API address falls back to the default address for an
                    // empty release version.
                    HttpResponseMessage response = httpRequest.GET(string.Format("{0}/{1}/{2}/feature", string.IsNullOrEmpty(user.API_URL) ? Utils.GetAPI_URL("") : user.API_URL, Utils.GetAPI_Name("Customer", ""), user.CompanyCode), null);
                    if (response.IsSuccessStatusCode)
                    {
                        string mResponse = response.Content.ReadAsStringAsync().Result;
                        JObject json = JObject.Parse(mResponse);
                        Utils.WebsiteVersion = (string)json.GetValue("versionNumber");

                        string parentAppName = (string)json.GetValue("parentAppName");
                        string releaseVersion = (string)json.GetValue("releaseVersion");
                        // The stored web app name is the parent app name with the release version
                        // appended, and every service address is rebuilt from that same release
                        // version so they stay consistent.
                        parentAppName = parentAppName + releaseVersion;
                        user.WEB_APP = parentAppName;
                        user.API_URL = Utils.GetAPI_URL(releaseVersion);
                        user.API_AUTH = Utils.GetAPI_Name("Authentication", releaseVersion);
                        user.API_LOC = Utils.GetAPI_Name("Location", releaseVersion);
                        user.API_DEM = Utils.GetAPI_Name("Demographics", releaseVersion);
                        user.API_COM = Utils.GetAPI_Name("Communication", releaseVersion);
                        user.API_CUST = Utils.GetAPI_Name("Customer", releaseVersion);
                        App.Database.InsertOrUpdateUserLogin(user);
                    }
                });
            }
            catch (Exception e)
            {
                Utils.LogError("UpdateFeatures", e);
            }
        }

        private void CriticalVersionUpdateBorderTapped(object sender, EventArgs e)
        {

        }

        private void clearNavigationStack()
        {
            // The stack is copied first because pages are removed while iterating; every page
            // except the top one is removed.
            List<Page> pages = Navigation.NavigationStack.ToList();
            foreach (Page page in pages)
            {
                if (page != Navigation.NavigationStack.Last())
                {
                    Navigation.RemovePage(page);
                }
            }
        }
    }
}
