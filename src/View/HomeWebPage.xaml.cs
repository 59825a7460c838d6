using System.Web;
using GarreZo.Common;
using GarreZo.Controls;
#if ANDROID
using GarreZo.Platforms.Android.Handlers;
#endif
using GarreZo.ViewModels;
using FFImageLoading.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using MimeKit;
using Newtonsoft.Json;
using Plugin.Firebase.CloudMessaging;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
#if ANDROID
using Xamarin.Android.Net;
#endif
using GarreZo.Models.SQLite;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;
using WebView = Microsoft.Maui.Controls.WebView;

namespace GarreZo.View;

public partial class HomeWebPage : ContentPage
{
        /// <summary>
        /// Read once when the page is built; a user who signs in later is not picked up until a new
        /// HomeWebPage is created.
        /// </summary>
        UserLogin user = App.Database.GetCurrentUser();
        private bool loggedOut = false;
        string FilePath;
        string SCAN_DOCUMENT_ACTION;
        private WebPageViewModel webPageViewModel;
        private bool backButtonPressed = false;
        private Action _androidResumeHandler;
    public bool IsUserAuthenicated;
    public HomeWebPage()
    {
        try
        {         
            Utils.Token = user?.access_token;
            Utils.Application = user?.CompanyCode;
            Utils.LanguageCode = user?.Language;
            Utils.AdultID = user?.adultID;
            InitializeComponent();
            webPageViewModel = new WebPageViewModel();
            webPageViewModel.IsBusy = true;
            webPageViewModel.Navigation = this.Navigation;
            this.BindingContext = webPageViewModel;
            this.webPageViewModel.SwipeBackAction = HandleSwipeBack;
            // Cookies left by an earlier session are cleared before the new ones are written, so
            // the portal never sees another user's Token or AdultID.
#if ANDROID
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                Android.Webkit.CookieManager.Instance.RemoveAllCookies(null);
                Android.Webkit.CookieManager.Instance.RemoveSessionCookies(null);
            }
#endif
       
            loadAdultId(user);

            // The accessibility JSON is URL-encoded because raw JSON holds characters such as ';'
            // and ',' that would break the Set-Cookie string built in SetCookiesForPlatform.
            var encodedAccessibilitySettings = HttpUtility.UrlEncode(user?.AccessibilitySettingsJson);
            var cookieContainer = new CookieContainer();
            // All cookies are scoped to BASE_URL with Path "/", so every page under the portal
            // host receives them. Each one expires one day after the page is built.
            var uri = new Uri(App.BASE_URL, UriKind.RelativeOrAbsolute);
            cookieContainer.Add(uri, new Cookie { Name = "UserEmail", Value = Utils.UserEmail, Expires = DateTime.Now.AddDays(1), Path = "/" });
            cookieContainer.Add(uri, new Cookie { Name = "Language", Value = Utils.LanguageCode, Expires = DateTime.Now.AddDays(1), Path = "/" });
            cookieContainer.Add(uri, new Cookie { Name = "Accessibility", Value = encodedAccessibilitySettings, Expires = DateTime.Now.AddDays(1), Path = "/" });
            cookieContainer.Add(uri, new Cookie { Name = "Application", Value = Utils.Application, Expires = DateTime.Now.AddDays(1), Path = "/" });
            cookieContainer.Add(uri, new Cookie { Name = "RedirectUrl", Value = Utils.RedirectURL, Expires = DateTime.Now.AddDays(1), Path = "/" });
            cookieContainer.Add(uri, new Cookie { Name = "UserAgent", Value = App.USER_AGENT, Expires = DateTime.Now.AddDays(1), Path = "/" });
            cookieContainer.Add(uri, new Cookie { Name = "AccessType", Value = Utils.AccessType, Expires = DateTime.Now.AddDays(1), Path = "/" });
            cookieContainer.Add(uri, new Cookie { Name = "Version", Value = VersionTracking.CurrentVersion, Expires = DateTime.Now.AddDays(1), Path = "/" });

            // Token and AdultID are sent only when the redirect target is a signed-in area ("home"
            // or "communication"). Any other target gets an empty Token and AdultID "0", and
            // IsUserAuthenicated stays false.
            if (Utils.RedirectURL.Contains("home") || Utils.RedirectURL.Contains("communication")) 
            {
                cookieContainer.Add(uri, new Cookie { Name = "Token", Value = Utils.Token, Expires = DateTime.Now.AddDays(1), Path = "/" });
                cookieContainer.Add(uri, new Cookie { Name = "AdultID", Value = Utils.AdultID, Expires = DateTime.Now.AddDays(1), Path = "/" });
                IsUserAuthenicated = true;
            }
            else
            {
                cookieContainer.Add(uri, new Cookie { Name = "Token", Value = null, Expires = DateTime.Now.AddDays(1), Path = "/" });
                cookieContainer.Add(uri, new Cookie { Name = "AdultID", Value = "0", Expires = DateTime.Now.AddDays(1), Path = "/" });
            }

            // Cookies must be written before Source is set further down, or the first postlogin
            // request goes out without them.
            SetCookiesForPlatform(uri, cookieContainer);

            webView.RegisterDisplayJSTextAction(DisplayJSTextAction);
            webView.LoadingFinished += webView_NavigatedIOS;

            // With no internet the portal is never loaded and the user is sent straight back to
            // the login page.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                Microsoft.Maui.Controls.Application.Current.Dispatcher.DispatchAsync(async () => { return logout(false); });
            }
            else
            {
                webPageViewModel.Source = new UrlWebViewSource { Url = $"{App.BASE_URL}/{App.WEB_APP}/postlogin" };
            }


#if ANDROID
            EZWebViewHandler.NetworkErrorOccurred += ShowNetworkErrorView;
#endif

        }
        catch (Exception e)
        {
            Utils.LogError("HomeWebPage.cs", e);
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (Utils.PDF_PATH != null)
        {
            SendPdfToWebView();
        }

        // Firebase is set up here only for a signed-in user. The false argument is a different
        // mode from the true used after a permission check.
        if (!string.IsNullOrEmpty(user?.access_token))
        {
            webPageViewModel.InitializeFirebaseAsync(false);
        }

        // A fresh handler is built on each appearance and removed in OnDisappearing, so only one
        // subscription is live at a time. This refreshes the FCM token after the user returns from
        // system settings with notifications granted.
        _androidResumeHandler = async () =>
        {
            webPageViewModel.IsBusy = true;
            var status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();

            if (status == PermissionStatus.Granted)
            {
                // already granted → refresh tokens and inform web
                await webPageViewModel.InitializeFirebaseAsync(true);
                SendFCMTokenToVue();
            }
            webPageViewModel.IsBusy = false;
        };

#if ANDROID
        MainActivity.AppBecameActive += _androidResumeHandler;
#endif

    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();

        if (_androidResumeHandler != null)
        {
#if ANDROID
            MainActivity.AppBecameActive -= _androidResumeHandler;
#endif
            _androidResumeHandler = null;
        }
        // The spinner is hidden two seconds after the page is left, covering the push of LoginPage
        // or DocScanPage.
        await Task.Delay(2000);
        webPageViewModel.IsBusy = false;
    }


    public async void NotificationRecieved(IDictionary<string, string> data)
    {
        try
        {
            // The dictionary is serialized to a JSON object literal and passed straight in as the
            // JS argument. The second call is guarded with && because the page may not define
            // recievedNativeMessage.
            var attr = JsonConvert.SerializeObject( data);
            await webView.EvaluateJavaScriptAsync($"window.recievedNativeNotification({attr});");
            await webView.EvaluateJavaScriptAsync($"window.recievedNativeMessage && window.recievedNativeMessage({attr});");
        }
        catch (Exception e) { Utils.LogError("NotificationRecieved", e); }
        
    }


    public void NavigateToCommunication()
    {
         // Dispatch the navigation to the main thread
        MainThread.BeginInvokeOnMainThread(() =>
        {
#if ANDROID
            // Get the native WebView and load a URL
            var nativeWebView = webView.Handler?.PlatformView as Android.Webkit.WebView;
            // The native Android WebView is driven directly here, bypassing the bound Source. When
            // the handler is not attached yet, nothing loads.
            nativeWebView?.LoadUrl(App.BASE_URL + "/" + App.WEB_APP + "/communication");
#endif
        });
    }


    public async void ShowNetworkErrorView()
    {

        webPageViewModel.IsBusy = true;
        IToast toast = Toast.Make(webPageViewModel.PoorNetworkToast, CommunityToolkit.Maui.Core.ToastDuration.Long, 16);
        await toast.Show();


        MainThread.BeginInvokeOnMainThread(() => {
            // Every network error from the handler ends in logout(false). The loggedOut flag in
            // logout makes repeated errors harmless.
            Microsoft.Maui.Controls.Application.Current.Dispatcher.DispatchAsync(async () => { return logout(false); });
            return;
        });
        await Task.Delay(1000);

    }
    private void SetCookiesForPlatform(Uri uri, CookieContainer cookieContainer)
    {
#if ANDROID
        var cookieManager = Android.Webkit.CookieManager.Instance;
        cookieManager.SetAcceptCookie(true);

        foreach (Cookie cookie in cookieContainer.GetCookies(uri))
        {
            // Expires uses the "R" (RFC 1123) format, which is what a Set-Cookie header expects. A
            // null Value produces "Token=" with an empty value.
            cookieManager.SetCookie(uri.ToString(), $"{cookie.Name}={cookie.Value}; Path={cookie.Path}; Expires={cookie.Expires:R}");
        }

         // Flush persists the cookies to storage before the WebView's first request.
         Android.Webkit.CookieManager.Instance.Flush();
#endif
    }

    private async void webView_NavigatedIOS(object sender, EventArgs e)
    {        
        webPageViewModel.IsBusy = false;

        // On Android the share button is never shown from here. Only other platforms toggle it
        // when the URL is a blob: URL.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            return;

        btnShare.IsVisible = (e as EZWebViewEventArgs).URL.StartsWith("blob");

    }

    private async void webView_Navigated(object sender, WebNavigatedEventArgs e)
    {
        webPageViewModel.IsBusy = false;
    }

    private void DisplayJSTextAction(string action)
    {   
        try
        {
            if (action == null)
                return;

            if ("LOGOUT".Equals(action))
            {
                 Microsoft.Maui.Controls.Application.Current.Dispatcher.DispatchAsync(async () => { return logout(false); });
                
            }
            else if ("SESSIONOUT".Equals(action))
            {
                 Microsoft.Maui.Controls.Application.Current.Dispatcher.DispatchAsync(async () => { return logout(true); });
                
            }
            else if ("GOBACK".Equals(action))
            {
                // The first GOBACK only arms the flag. Exit is offered on a GOBACK that follows an
                // earlier GOBACK or a hardware back press, because OnBackButtonPressed also sets
                // backButtonPressed.
                if (backButtonPressed)
                    Microsoft.Maui.Controls.Application.Current.Dispatcher.DispatchAsync(async () => { return exitApp(); });                
                backButtonPressed = true;
            }
            else if (action.StartsWith("LANGUAGE#"))
            {
                // The message format is "LANGUAGE#<code>". With no '#' segment, words[1] throws,
                // and the outer catch logs the error.
                var words = action.Split('#');
                user.Language = words[1];
                Utils.LanguageCode = user.Language;
                App.Database.InsertOrUpdateUserLogin(user);
            }
            else if (action.StartsWith("ACCESSIBILITY#")) {

                var words = action.Split('#');
                user.AccessibilitySettingsJson = words[1];
                App.Database.InsertOrUpdateUserLogin(user);

             }
            else if (action.StartsWith("data:"))
            {
                convertBase64stringToPdfAndStoreIt(action);
            }
            else if (action.StartsWith("BACK_BUTTON_"))
            {
                return;
            }
            else if (action.Equals("LT_USED"))
            {
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                    webPageViewModel.BackButtonMargin = new Thickness(50, 13, 0, 0);
            }
            else if (action.Equals("LT_FREE"))
            {
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                    webPageViewModel.BackButtonMargin = new Thickness(7, 13, 0, 0);
            }
            else if (action.Contains("SCAN_DOCUMENT"))
            {
                SCAN_DOCUMENT_ACTION = action;
                Microsoft.Maui.Controls.Application.Current.Dispatcher.DispatchAsync(
                    async () =>
                    {
                        await Navigation.PushAsync(new DocScanPage(action));
                    }
                );
            }
            else if (action.Equals("GET_FCM_TOKEN"))
            {
                SendFCMTokenToVue();
            }
            else if (action.Equals("ENABLE_NOTIFICATIONS"))
            {
                EnableNotificationsFromVue();

            }
        }
        catch (Exception e)
        {
            Utils.LogError("DisplayJSTextAction", e);
        }
    }


    // Helper method to wait for FCM token
    private async Task WaitForFCMTokenAndProceed()
    {
        string token = null;
        int attempts = 0;
        // 50 attempts at 500 ms each gives a wait of about 25 seconds. The loop polls
        // IOS_FCM_TOKEN, while SendFCMTokenToVue reads FCM_TOKEN.
        int maxAttempts = 50; // 25 seconds total wait time

        // Wait for token to be available
        while (attempts < maxAttempts)
        {
            token = Preferences.Get("IOS_FCM_TOKEN", "");
            if (!string.IsNullOrEmpty(token))
            {
                break;
            }
            await Task.Delay(500); // Wait 0.5 seconds before checking again
            attempts++;
        }

        if (!string.IsNullOrEmpty(token))
        {
            // Initialize Firebase
            await webPageViewModel.InitializeFirebaseAsync(true);

            // Send the FCM token to JavaScript
            SendFCMTokenToVue();


        }

    }

    private async void SendFCMTokenToVue()
    {
        try
        {
            var token = Preferences.Get("FCM_TOKEN", string.Empty);

            // Escape single quotes to avoid breaking JS
            if (string.IsNullOrWhiteSpace(token))
            {
                token = string.Empty;
            }

            // The token goes inside a single-quoted JS string, so single quotes are escaped. An
            // empty token still calls receiveFCMToken('').
            var safeToken = token.Replace("'", "\\'");

            var script = $"window.receiveFCMToken('{safeToken}')";

            await webView.EvaluateJavaScriptAsync(script);
        }
        catch (Exception e)
        {
            Utils.LogError("SendFCMTokenToVue", e);

        }
    }

    public async Task EnableNotificationsFromVue()
    {
        try
        {
            webPageViewModel.IsBusy = true;

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                webPageViewModel.IsBusy = true;
                var status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();

                if (status == PermissionStatus.Granted)
                {
                    // already granted → refresh tokens and inform web
                    await webPageViewModel.InitializeFirebaseAsync(true);
                    SendFCMTokenToVue();
                }
                else if (status == PermissionStatus.Denied)
                {
                    // permission denied → go to settings
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await Task.Delay(1000);
                        AppInfo.ShowSettingsUI();
                    });
                }
                webPageViewModel.IsBusy = false;
            });
            webPageViewModel.IsBusy = false;


        }
        catch (Exception e)
        {
            webPageViewModel.IsBusy = false;
        }
    }

    public async Task SendPdfToWebView()
    {
        string jsFunction;
        // Waits two seconds before the PDF is read, without holding the UI thread.
        await Task.Delay(2000);
        try
        {
            var pdfPath = Utils.PDF_PATH;
            var data = await File.ReadAllBytesAsync(pdfPath);
            string base64String = Convert.ToBase64String(data);
            // The field keeps the whole action, so a retry from OnAppearing finds the id again.
            var documentId = SCAN_DOCUMENT_ACTION.Split("#")[2];
            jsFunction = "documentScanned(\"" + base64String + "\",\"" + documentId + "\");";
            await Microsoft.Maui.Controls.Application.Current.Dispatcher.DispatchAsync(async () =>
            {
                await webView.EvaluateJavaScriptAsync(jsFunction);
                // PDF_PATH is cleared only after the JS call succeeds, so a failure leaves it set
                // and OnAppearing tries again.
                Utils.PDF_PATH = null;
            });
            Utils.DeleteFile(pdfPath);
        }
        catch (Exception e)
        {
            Utils.LogError("SendPdfToWebView", e);
        }


    }

    public byte[] ReadFully(Stream input)
    {
        using (var ms = new MemoryStream())
        {
            input.CopyTo(ms);
            return ms.ToArray();
        }
    }


    async Task exitApp()
    {
        var answer = await App.Current.Windows[0].Page.DisplayAlert("", Utils.GetText("login.exit_app"),
            Utils.GetText("common.yes"), Utils.GetText("common.no"));
        if (answer)
        {
            // Environment.Exit(0) ends the process immediately, without the normal page lifecycle.
            Environment.Exit(0);
        }
    }

    private async Task logout(bool autologin)
    {
        if (loggedOut)
            return;
        try
        {
            webPageViewModel.IsBusy = true;
            await Task.Delay(100);
            // The flag is set before navigation, so LOGOUT, SESSIONOUT and network errors arriving
            // together push LoginPage only once.
            loggedOut = true;
#if ANDROID
            EZWebViewHandler.NetworkErrorOccurred -= ShowNetworkErrorView;
#endif

            await Navigation.PushAsync(new LoginPage(autologin, false));
            var pagesToRemove = Navigation.NavigationStack.ToList();
            // Every page except the last, the newly pushed LoginPage, is removed. LoginPage then
            // becomes the root, so back cannot return to this page.
            for (int i = 0; i < pagesToRemove.Count - 1; i++)
            {
                Navigation.RemovePage(pagesToRemove[i]);
            }
            webPageViewModel.IsBusy = false;

        }
        catch (Exception e)
        {
            Utils.LogError("logout()", e);
        }
        webPageViewModel.IsBusy = false;
    }

    private void loadAdultId(UserLogin user)
    {
        // The lookup is skipped when a positive adult ID is already stored. This blocking HTTP
        // call runs in the constructor, on the UI thread.
        if (Utils.ToLong(user?.adultID) > 0)
        {
            return;
        }
        HTTP http = new HTTP();
        try
        {
            if (!string.IsNullOrEmpty(user.access_token))
            {
           
                var url = App.API_URL + $"/{App.API_DEM}/{user.CompanyCode}/adults?AdultID=0&IncludeOtherContacts=false";
                using var response = http.GET(url, user);
                var json = response.Content.ReadAsStringAsync().Result;
                var arr = Newtonsoft.Json.Linq.JArray.Parse(json);
                string adultId = "";
                foreach (var item in arr)
                {
                    var obj = (Newtonsoft.Json.Linq.JObject)item;
                    // The adult is matched by email against userName, ignoring case. If no row
                    // matches, an empty id is saved.
                    if (user.userName.Equals((string)obj.GetValue("email"),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        adultId = (string)obj.GetValue("adultID");
                        break;
                    }
                }
                user.adultID = adultId;
                Utils.AdultID = adultId;
                App.Database.InsertOrUpdateUserLogin(user);
            }

        }
        catch (Exception e)
        {
            // Errors are logged only when online, so offline failures stay silent.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                Utils.LogError("home.loadAdultId", e);
        }

    }

    protected override bool OnBackButtonPressed()
    {
        backButtonPressed = true;

        // On the forgot-password flow, back pops this page instead of navigating inside the web
        // history.
        if (Utils.RedirectURL.Contains("forgotpassword"))
        {
            Microsoft.Maui.Controls.Application.Current.Dispatcher.DispatchAsync(async () =>
                {
                    webPageViewModel.IsBusy = true;
                    await Task.Delay(100);
                    await Navigation.PopAsync();
                    webPageViewModel.IsBusy = false;
                }
            );
        }
        else if (Connectivity.NetworkAccess == NetworkAccess.Internet)
        {
            webView.EZGoBack();
            // After going back, exit is offered when no web history remains. exitApp is not
            // awaited, so the method returns true at once.
            if (!webView.EZCanGoBack)
                exitApp();
        }
        else
        {
            exitApp();
        }

        webPageViewModel.IsBusy = false;
        // Returning true stops MAUI's default back handling, so this page is never popped
        // automatically.
        return true;
    }

    private void ButtonShare_Clicked(object sender, EventArgs e)
   {
        try
        {
            if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
            {
                ShareFileRequest share = new ShareFileRequest
                {
                    Title = "Shared from GarreZo",
                    File = new ShareFile(FilePath)
                };

                Share.RequestAsync(share);
            }
        }
        catch (Exception exc)
        {
            Utils.LogError("ButtonShare_Clicked", exc);
        }
    }

    public void convertBase64stringToPdfAndStoreIt(string base64String)
    {
        try
        {
            string mimetype = null;
            string fileame = null;
            // For "data:application/pdf;base64,..." this yields "application/pdf", the text
            // between the first ':' and the first ';'.
            mimetype = base64String?.Split(':')?[1]?.Split(';')?[0];
            if (base64String.Contains("#"))
            {
                try
                {
                    var words = base64String.Split('#');
                    fileame = words[words.Count()-1];
                    base64String = words[0];
                }
                catch (Exception e)
                {
                    Utils.LogError("convertBase64stringToPdfAndStoreIt filename", e);

                }
            }
            // A missing name, or one whose extension does not match the MIME type, falls back to
            // "document" plus the extension. For application/pdf that would be "document.pdf".
            if (fileame == null || fileame.Equals("") || !fileame.EndsWith(Utils.GetExtensionFromMimeType(mimetype)))
            {
                fileame = "document" + Utils.GetExtensionFromMimeType(mimetype);
            }

            // Slashes are removed so the name cannot point into a subfolder of
            // LocalApplicationData.
            if (fileame.Contains("/"))
            {
                fileame = fileame.Replace("/", "");
            }

            byte[] dataFile = DecodeUrlBase64(base64String, mimetype);
            FilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                fileame);
            // An earlier file with the same name is replaced, and FilePath always points at the
            // latest download for the share button.
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }

            File.WriteAllBytes(FilePath, dataFile);
        }
        catch (Exception e)
        {
            Utils.LogError("Android.convertBase64stringToPdfAndStoreIt", e);
        }
    }

    public byte[] DecodeUrlBase64(string s, string mimetype)
    {
        // Only the exact "data:<mime>;base64," prefix is stripped. Any other form reaches
        // FromBase64String unchanged and throws.
        s = s.Replace("data:" + mimetype + ";base64,", "");
        return Convert.FromBase64String(s);
    }

    public async void btnBack_Clicked(object sender, EventArgs e)
    {
        webPageViewModel.IsBusy = true;
        this.OnBackButtonPressed();
    }

    private void AccessbilitySettings()
    {
    }
    private void HandleSwipeBack()
    {
    }
}
