/*
 * Drives sign-in for the enrollment that BaseViewModel loads. OnAppearing fills in the username,
 * language and accessibility settings. getFingerPrintAvailability must complete before
 * UseBiometricLogin or AskForBiometric can see a sensor. Both the password command and a read
 * fingerprint end in Login. Login posts a password grant to the enrollment's token endpoint,
 * writes the returned tokens onto a freshly read copy of the enrollment and copies them into
 * Utils. It may then offer fingerprint sign-in, pushes HomeWebPage and removes every earlier page
 * from the stack.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using GarreZo.Common;
using GarreZo.Models;
using GarreZo.View;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;

namespace GarreZo.ViewModels
{
    /// <summary>
    /// Signs the current enrollment's user in, with the password or a fingerprint, and opens the
    /// portal.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// Set once by the caller; after sign-in it decides whether the portal opens on
        /// communication or home.
        /// </summary>
        readonly bool fromNotificationClick;
        /// <summary>
        /// Stays false until getFingerPrintAvailability has been awaited, and while it is false
        /// neither fingerprint sign-in nor the offer to enable it happens.
        /// </summary>
        bool isFingerPrintAvailable;

        public string CompanyName => user?.CompanyName;
        public string UsernameText => Utils.GetText("login.username");
        public string PasswordText => Utils.GetText("login.password");
        public string LoginText => Utils.GetText("login.signin");
        public string ForgotPasswordText => Utils.GetText("login.forgotpassword");
        public string OrganizationsText => Utils.GetText("organization.enrolledorg");

        string _username;
        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        string _password;
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        bool _hidePWD = true;
        public bool HidePWD
        {
            get => _hidePWD;
            set => SetProperty(ref _hidePWD, value);
        }

        bool _showMessages;
        public bool ShowMessages
        {
            get => _showMessages;
            set => SetProperty(ref _showMessages, value);
        }

        bool _alertIsBusy;
        public bool AlertIsBusy
        {
            get => _alertIsBusy;
            set => SetProperty(ref _alertIsBusy, value);
        }

        bool _nonpriorityLanguageoverLay;
        public bool NonpriorityLanguageoverLay
        {
            get => _nonpriorityLanguageoverLay;
            set => SetProperty(ref _nonpriorityLanguageoverLay, value);
        }

        bool _optionalUpdatePopup;
        public bool OptionalUpdatePopup
        {
            get => _optionalUpdatePopup;
            set => SetProperty(ref _optionalUpdatePopup, value);
        }

        public bool RemindLaterFlag { get; set; }
        public int progressCount { get; set; }
        public UrlWebViewSource MessageSource { get; }
        public Command LoginCommand { get; }
        public Command ForgotPasswordCommand { get; }

        public LoginViewModel(bool fromNotificationClick)
        {
            this.fromNotificationClick = fromNotificationClick;
            // The enrollment's saved language comes first; with no enrollment or a null Language
            // it falls back to the device preference, which itself defaults to en.
            Utils.LanguageCode = user?.Language ?? getLanguagePreferences();
            MessageSource = new UrlWebViewSource { Url = $"{App.BASE_URL}/{App.WEB_APP}/loginalert" };
            LoginCommand = new Command(async () => await Login(Username, Password));
            ForgotPasswordCommand = new Command(OnForgotPassword);
        }

        public async Task getFingerPrintAvailability()
        {
            isFingerPrintAvailable = await CrossFingerprint.Current.IsAvailableAsync();
        }

        public void OnAppearing()
        {
            // Reset from the enrollment on every appearance, so a name typed but never submitted
            // is replaced.
            Username = user?.userName;
            SetLanguages();
            AccessibilityCheck();
            // Raised after SetLanguages and AccessibilityCheck so every text binding reads again
            // in the chosen language.
            onLanguageChanged();
        }

        /// <summary>
        /// Signs in with the kept password once a fingerprint is read. A cancel is remembered, so
        /// later appearances of the page don't ask again in this run.
        /// </summary>
        public async Task UseBiometricLogin()
        {
            // Each missing piece returns silently. With no enrollment, null != true is true, so
            // the check returns before user.passwordEnc is read.
            if (!isFingerPrintAvailable || user?.IsBiometricEnabled != true || string.IsNullOrEmpty(user.passwordEnc) || Utils.BiometricCancelledByUser)
                return;
            var result = await CrossFingerprint.Current.AuthenticateAsync(new AuthenticationRequestConfiguration(user.CompanyName ?? "", Utils.GetText("login.biometric_reason")));
            // A wrong finger or another failure neither signs in nor sets the cancel flag, so the
            // next appearance asks again.
            if (result.Authenticated)
                await Login(user.userName, Utils.DecryptString(await BiometricKey(), user.passwordEnc));
            else if (result.Status == FingerprintAuthenticationResultStatus.Canceled)
                Utils.BiometricCancelledByUser = true;
        }

        public void showNetWorkError()
        {
            // Shown for offline starts and for any exception thrown while signing in.
            Toast.Make(Utils.GetText("organization.nointernet"), ToastDuration.Long, 14.0).Show();
        }

        async Task Login(string username, string password)
        {
            // A username of only spaces is rejected, but a password of spaces passes, since only
            // the username is trimmed.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                await ShowMessage(Utils.GetText("login.empty"));
                return;
            }
            // Checked before IsBusy is set, so no busy indicator shows when offline.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                showNetWorkError();
                return;
            }
            IsBusy = true;
            try
            {
                var restClient = ServiceHelper.GetService<IRestClient>();
                var form = new JObject { ["grant_type"] = "password", ["username"] = username.Trim(), ["password"] = password };
                // The token path carries the enrollment's company code, for example
                // API_URL/API_AUTH/<code>/token. The form goes in as a JSON string with isFormData
                // true, and CreateRequest decides its encoding.
                var request = restClient.CreateRequest(HttpMethod.Post, $"{App.API_URL}/{App.API_AUTH}/{user.CompanyCode}/token", null, null, null, null, "application/json", form.ToString(), true);
                var (token, content, statusCode) = await restClient.ExecuteAsync<JObject>(request);
                // With no token object, content is read as the server's error body, preferring
                // detail, then title, then message, then the bare status code. Content that is not
                // JSON throws into the catch, which shows the network toast.
                if (token == null)
                {
                    var error = JsonConvert.DeserializeObject<HTTPResponse>(content);
                    await ShowMessage(error?.detail ?? error?.title ?? error?.message ?? statusCode.ToString());
                    return;
                }
                // The enrollment as it stands now, with what the feature refresh saved on it.
                user = App.Database.GetCurrentUser();
                user.userName = username.Trim();
                user.access_token = (string)token["access_token"];
                user.refresh_token = (string)token["refresh_token"];
                // A missing or null user_id is stored as 0.
                user.user_id = (int?)token["user_id"] ?? 0;
                user.firstName = (string)token["firstName"];
                user.lastName = (string)token["lastName"];
                user.accessType = (string)token["accessType"];
                await App.Database.InsertOrUpdateUserLogin(user);
                // Utils carries the session for the web page that opens next.
                Utils.UserEmail = user.userName;
                Utils.AccessType = user.accessType;
                Utils.Token = user.access_token;
                Utils.RedirectURL = fromNotificationClick ? "communication" : "home";
                // A successful sign-in clears any earlier fingerprint cancel, so the prompt can
                // show again on a later appearance.
                Utils.BiometricCancelledByUser = false;
                // Awaited before navigation, so the enable question appears over the login page.
                // It receives the untrimmed password, whether typed or decrypted.
                await AskForBiometric(password);

                await Navigation.PushAsync(new HomeWebPage());
                // SkipLast(1) keeps the new HomeWebPage, and ToList copies the stack before
                // removal, leaving the portal as the only page so that back cannot return to
                // login.
                foreach (var page in Navigation.NavigationStack.SkipLast(1).ToList())
                    Navigation.RemovePage(page);
            }
            catch (Exception ex)
            {
                Utils.LogError("Login", ex);
                showNetWorkError();
            }
            finally
            {
                // Runs on the error-message return as well, so the busy flag never stays set.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Asked once per enrollment, after the first password sign-in on a device with a sensor.
        /// </summary>
        async Task AskForBiometric(string password)
        {
            // IsBiometricAsked is set before the dialog and saved whatever the answer, so
            // declining is final for this enrollment.
            if (!isFingerPrintAvailable || user.IsBiometricAsked)
                return;
            user.IsBiometricAsked = true;
            user.IsBiometricEnabled = await Application.Current.Windows[0].Page.DisplayAlert(Utils.GetText("login.biometric_title"), Utils.GetText("login.biometric_question"), Utils.GetText("common.yes"), Utils.GetText("common.no"));
            if (user.IsBiometricEnabled)
                user.passwordEnc = Utils.EncryptString(await BiometricKey(), password);
            await App.Database.InsertOrUpdateUserLogin(user);
        }

        /// <summary>
        /// A key made once for this installation and kept in the device's secure storage.
        /// </summary>
        static async Task<string> BiometricKey()
        {
            var key = await SecureStorage.GetAsync("biometric_key");
            if (string.IsNullOrEmpty(key))
            {
                // On first use, a GUID written as 32 hex digits without dashes becomes the key.
                key = Guid.NewGuid().ToString("N");
                await SecureStorage.SetAsync("biometric_key", key);
            }
            return key;
        }

        /// <summary>
        /// Sends the portal to its forgot-password route, and unlike Login it keeps the login page
        /// beneath.
        /// </summary>
        async void OnForgotPassword()
        {
            Utils.RedirectURL = "forgotpassword";
            await Navigation.PushAsync(new HomeWebPage());
        }

        static Task ShowMessage(string message)
        {
            // Shown with an empty title on the first window's page; the returned task finishes
            // when the user taps OK.
            return Application.Current.Windows[0].Page.DisplayAlert("", message, Utils.GetText("common.ok"));
        }
    }
}
