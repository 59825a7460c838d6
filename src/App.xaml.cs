/*
 * Boots the MAUI app and serves as its shared entry point. The constructor reads the current saved
 * user's accessibility JSON into settings and a font-size key, then applies the device theme and
 * text sizes in background tasks. CreateWindow picks the first page from how many user records are
 * stored, while the static properties resolve server URLs and API names from the current user,
 * with defaults from Utils. Push notification and app link handlers map an incoming company code
 * to a stored user, then either hand the event to an authenticated HomeWebPage or make that user
 * current and push a login page. Database access goes through the lazily created Database
 * property, which the user field initializer triggers before the constructor body runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarreZo.Common;
using GarreZo.Models.SQLite;
using GarreZo.Themes;
using GarreZo.View;
using GarreZo.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Newtonsoft.Json;
using System.Web;

namespace GarreZo
{
    public partial class App : Microsoft.Maui.Controls.Application
    {
        /// <summary>
        /// Built once when the type is first used, so the platform, maker, device name, version and
        /// build it reads then stay fixed for the process.
        /// </summary>
        public static string USER_AGENT = $"MAUI - {DEVICE_INFO} - {VersionTracking.CurrentVersion} - {Microsoft.Maui.ApplicationModel.VersionTracking.CurrentBuild}";

        /// <summary>
        /// Fallback web app name that WEB_APP returns when the current user has none or the lookup
        /// throws.
        /// </summary>
        private const string _WEB_APP = "parentportal-test";

        /// <summary>
        /// Runs before the constructor body and goes through the Database property, so the static
        /// database field already exists once an App has been constructed.
        /// </summary>
        public UserLogin user = Database.GetCurrentUser();

        /// <summary>
        /// Backing field for Database; the URL properties read it directly, so while it is still
        /// null they end in their catch blocks and return the defaults.
        /// </summary>
        private static Common.SQLiteDatabase database;
        public Models.SQLite.AccessibilitySettings settings;
        /// <summary>
        /// Key read by LoadFontSize: small-font, default, medium-font or large-font; any other
        /// value leaves the sizes unchanged.
        /// </summary>
        public string fontSize;
        private BaseViewModel _viewModel;

        public App()
        {
            InitializeComponent();
            // These default settings stay in place when there is no current user or its JSON is
            // null or empty.
            settings = new AccessibilitySettings();
            if (user != null && !string.IsNullOrEmpty(user.AccessibilitySettingsJson))
            {
                settings = JsonConvert.DeserializeObject<AccessibilitySettings>(user.AccessibilitySettingsJson);
                this.fontSize = settings.fontSize;
            }
            else
            {
                this.fontSize = "default";
            }
            _viewModel = new BaseViewModel();
            // Forces the light app theme at startup; the handler registered next still swaps theme
            // dictionaries when a theme change is raised.
            Application.Current.UserAppTheme = AppTheme.Light;
            RequestedThemeChanged += OnRequestedThemeChange;

            // Theme and font loading run on pool threads so the constructor returns without
            // waiting; LoadTheme marshals its resource changes back to the main thread itself.
            Task.Run(async () =>
            {
                LoadTheme();
            });

            Task.Run(async () =>
            {
                LoadFontSize();
            });
        }

        protected override Microsoft.Maui.Controls.Window CreateWindow(IActivationState? activationState)
        {
            // The starting page depends on the stored records: two or more open the organization
            // list, exactly one is made current and opens the login page, and none or null opens
            // the intro page.
            var allRecords = Database.GetUsers();
            Page page = null;
            if (allRecords != null && allRecords.ToList().Count > 1)
            {
                page = new OrganizationsPage(null, null);
            }
            else if (allRecords != null && allRecords.ToList().Count == 1)
            {
                // The one saved enrollment is the one that opens, as when it is selected.
                allRecords[0].IsCurrentUser = true;
                Database.InsertOrUpdateUserLogin(allRecords[0]);
                page = new LoginPage(true, false);
            }
            else
            {
                page = new IntroPage();
            }

            return new Microsoft.Maui.Controls.Window(new NavigationPage(page));
        }

        public static string BASE_URL
        {
            get
            {
                try
                {
                    // Uses the current user's stored URL when set; a null value falls back to the
                    // Utils default, and any exception, including one from a null current user,
                    // returns the same default.
                    return database.GetCurrentUser().BASE_URL ?? Utils.GetBaseURL();
                }
                catch (Exception ex)
                {
                    return Utils.GetBaseURL();
                }
            }
        }

        public static string WEB_APP
        {
            get
            {
                try
                {
                    // A null WEB_APP on the user, or any failed lookup, yields the _WEB_APP
                    // constant.
                    return database.GetCurrentUser().WEB_APP ?? _WEB_APP;
                }
                catch (Exception ex)
                {
                    return _WEB_APP;
                }
            }
        }

        public static string API_URL
        {
            get
            {
                try
                {
                    // Same pattern as BASE_URL, with the Utils API URL default.
                    return database.GetCurrentUser().API_URL ?? Utils.GetAPI_URL("");
                }
                catch (Exception ex)
                {
                    return Utils.GetAPI_URL("");
                }
            }
        }

        public static string API_AUTH
        {
            get
            {
                try
                {
                    // Each API_* name comes from the current user's matching value, or from
                    // Utils.GetAPI_Name with the service name (here Authentication) when that
                    // value is null or the lookup throws.
                    return database.GetCurrentUser().API_AUTH ?? Utils.GetAPI_Name("Authentication", "");
                }
                catch (Exception ex)
                {
                    return Utils.GetAPI_Name("Authentication", "");
                }
            }
        }

        public static string API_LOC
        {
            get
            {
                try
                {
                    return database.GetCurrentUser().API_LOC ?? Utils.GetAPI_Name("Location", "");
                }
                catch (Exception ex)
                {
                    return Utils.GetAPI_Name("Location", "");
                }
            }
        }

        public static string API_DEM
        {
            get
            {
                try
                {
                    return database.GetCurrentUser().API_DEM ?? Utils.GetAPI_Name("Demographics", "");
                }
                catch (Exception ex)
                {
                    return Utils.GetAPI_Name("Demographics", "");
                }
            }
        }

        public static string API_COM
        {
            get
            {
                try
                {
                    return database.GetCurrentUser().API_COM ?? Utils.GetAPI_Name("Communication", "");
                }
                catch (Exception ex)
                {
                    return Utils.GetAPI_Name("Communication", "");
                }
            }
        }

        public static string API_CUST
        {
            get
            {
                try
                {
                    return database.GetCurrentUser().API_CUST ?? Utils.GetAPI_Name("Customer", "");
                }
                catch (Exception ex)
                {
                    return Utils.GetAPI_Name("Customer", "");
                }
            }
        }

        public static string DEVICE_INFO
        {
            get
            {
                // Platform, manufacturer and device name separated by spaces; this string is also
                // embedded in USER_AGENT.
                return $"{DeviceInfo.Platform} {DeviceInfo.Manufacturer} {DeviceInfo.Name}";
            }
        }
        public static string DEVICE_PLATFORM
        {
            get
            {
                // Platform with the manufacturer in parentheses, without the device name.
                return $"{DeviceInfo.Platform}({DeviceInfo.Manufacturer})";
            }
        }

        public static void OnNotificationReceived(IDictionary<string, string> data)
        {
            try
            {
                // The work is posted to the main thread because it reads windows and calls into
                // pages; this method returns before that work runs.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    var currentPage = Application.Current?.Windows.FirstOrDefault()?.Page;
                    // Polls every 200 ms, with no limit, until the first window has a page, so a
                    // notification arriving during startup is held rather than dropped.
                    while (currentPage == null)
                    {
                        // App not ready yet - wait a bit and retry
                        await Task.Delay(200);
                        currentPage = Application.Current?.Windows.FirstOrDefault()?.Page;
                    }

                    // map notification to assigned company code & push notification to main webview
                    data.TryGetValue("Application", out var companyCode);
                    if (!string.IsNullOrWhiteSpace(companyCode))
                    {
                        var all = App.Database.GetUsers();
                        if (all != null && all.Count > 0)
                        {
                            // The match ignores case and surrounding spaces and skips users with
                            // blank codes; if several users share a code, the first one wins.
                            var matchingUser = all.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u.CompanyCode) && u.CompanyCode.Trim().Equals(companyCode.Trim(), StringComparison.OrdinalIgnoreCase));

                            if (matchingUser != null)
                            {
                                var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
                                var rootNavigation = window?.Page?.Navigation;
                                var topPage = rootNavigation?.NavigationStack.LastOrDefault();

                                // The notification is forwarded only when its company is the
                                // current user's and an authenticated HomeWebPage is on top of the
                                // stack; in every other case it is dropped.
                                if (App.database.GetCurrentUser()?.CompanyCode == matchingUser.CompanyCode)
                                {
                                    if (topPage is HomeWebPage homeWebPage)
                                    {
                                        if (homeWebPage.IsUserAuthenicated)
                                        {
                                            homeWebPage.NotificationRecieved(data);
                                        }
                                    }
                                }

                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        public static void OnNotificationTapped(IDictionary<string, string> data)
        {
            //for maui push notification service callback
            if (data == null)
            {
                // A null payload is ignored before any work is posted.
                return;
            }

            try
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    var currentPage = Application.Current?.Windows.FirstOrDefault()?.Page;
                    while (currentPage == null)
                    {
                        // App not ready yet - wait a bit and retry
                        await Task.Delay(200);
                        currentPage = Application.Current?.Windows.FirstOrDefault()?.Page;
                    }

                    // map notification to assigned company code & open communication
                    data.TryGetValue("Application", out var companyCode);
                    if (!string.IsNullOrWhiteSpace(companyCode))
                    {
                        var all = App.Database.GetUsers();
                        if (all != null && all.Count > 0)
                        {
                            var matchingUser = all.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u.CompanyCode) && u.CompanyCode.Trim().Equals(companyCode.Trim(), StringComparison.OrdinalIgnoreCase));

                            if (matchingUser != null)
                            {
                                var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
                                var nav = window?.Page?.Navigation;
                                var topPage = nav?.NavigationStack.LastOrDefault();

                                // Example: a tap for the signed-in company while its authenticated
                                // HomeWebPage is on top just opens communication; a tap for
                                // another stored company makes that user current and pushes a
                                // login page.
                                if (App.database.GetCurrentUser()?.CompanyCode == matchingUser.CompanyCode)
                                {
                                    if (topPage is HomeWebPage homeWebPage && homeWebPage.IsUserAuthenicated)
                                    {
                                        homeWebPage.NavigateToCommunication();
                                        return;
                                    }
                                }

                                // The previous selection is cleared before the match is marked
                                // current and saved, the same order OnAppLinkRequestReceived uses.
                                await App.Database.ClearUserSelection();
                                matchingUser.IsCurrentUser = true;
                                await App.Database.InsertOrUpdateUserLogin(matchingUser);

                                // With no navigation available, the user is still selected but no
                                // page is shown.
                                if (nav != null)
                                {
                                    await nav.PushAsync(new LoginPage(true, true));
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A Dark request loads DarkTheme; any other requested value loads LightTheme.
        /// </summary>
        private void OnRequestedThemeChange(object sender, AppThemeChangedEventArgs e)
        {
            // Change Theme by Device Preferences
            var theme = e.RequestedTheme;
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            if (mergedDictionaries != null && theme == AppTheme.Dark)
            {
                // Clearing first replaces every merged dictionary, so exactly one theme dictionary
                // remains afterwards.
                mergedDictionaries.Clear();
                mergedDictionaries.Add(new DarkTheme());
            }
            else
            {
                mergedDictionaries.Clear();
                mergedDictionaries.Add(new LightTheme());
            }
        }

        /// <summary>
        /// Applies the same dark-or-light choice as OnRequestedThemeChange once at startup, and
        /// runs on the main thread because it is started from a pool thread.
        /// </summary>
        private async void LoadTheme()
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                AppTheme? currentTheme = Current.RequestedTheme;
                if (currentTheme == AppTheme.Dark)
                {
                    var mergedDictionaries = Current.Resources.MergedDictionaries;
                    mergedDictionaries.Clear();
                    mergedDictionaries.Add(new DarkTheme());
                }
                else
                {
                    var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
                    mergedDictionaries.Clear();
                    mergedDictionaries.Add(new LightTheme());
                }
            });
        }

        public async void LoadFontSize()
        {
            // Each key sets the same five sizes; default gives 26, 18, 15, 13 and 11, and each
            // step up raises most of them by 2, with the intro header rising by 4 above default.
            switch (fontSize)
            {
                case "small-font":
                    _viewModel.IntroPageHeaderTextSize = 24;
                    _viewModel.HeaderTextSize = 16;
                    _viewModel.PrimaryBodyTextSize = 13;
                    _viewModel.SecondaryBodyTextSize = 11;
                    _viewModel.TertiaryBodyTextSize = 9;
                    break;
                case "default":
                    _viewModel.IntroPageHeaderTextSize = 26;
                    _viewModel.HeaderTextSize = 18;
                    _viewModel.PrimaryBodyTextSize = 15;
                    _viewModel.SecondaryBodyTextSize = 13;
                    _viewModel.TertiaryBodyTextSize = 11;
                    break;
                case "medium-font":
                    _viewModel.IntroPageHeaderTextSize = 30;
                    _viewModel.HeaderTextSize = 20;
                    _viewModel.PrimaryBodyTextSize = 17;
                    _viewModel.SecondaryBodyTextSize = 15;
                    _viewModel.TertiaryBodyTextSize = 13;
                    break;
                case "large-font":
                    _viewModel.IntroPageHeaderTextSize = 34;
                    _viewModel.HeaderTextSize = 22;
                    _viewModel.PrimaryBodyTextSize = 19;
                    _viewModel.SecondaryBodyTextSize = 17;
                    _viewModel.TertiaryBodyTextSize = 14;
                    break;
            }
        }

        public static SQLiteDatabase Database
        {
            get
            {
                // The database is created on first access and reused by every later call.
                if (database == null)
                {
                    database = new SQLiteDatabase();
                }
                return database;
            }
        }

        protected override async void OnAppLinkRequestReceived(Uri uri)
        {
            base.OnAppLinkRequestReceived(uri);

            try
            {
                // The query is parsed for the app parameter, whose value carries a company code
                // and an optional country after a colon.
                var query = uri.Query;
                var queryParams = HttpUtility.ParseQueryString(query);

                // this will return a string like: "CODE:US"
                var appValue = queryParams.Get("app");

                // Example: app=ABC:SG gives code ABC and country sg, app=ABC gives code ABC and
                // country us, and with no app parameter the code is null and the country is us.
                var code = appValue?.Split(':')[0];

                // this will return the country like: SG or US
                var countryCode =
                    appValue?.Contains(":") == true
                    ? appValue.Split(':')[1].ToLower()
                    : "us";

                // The country is saved before the user lookup, which reads Utils.GetBaseURL.
                Utils.SetSharedPreference("CountryCode", countryCode);

                var user = App.Database.GetUserWithCode(code, Utils.GetBaseURL());

                var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
                var rootNavigation = window?.Page as NavigationPage;

                // If the root page is not a NavigationPage, nothing beyond the stored country
                // changes.
                if (rootNavigation != null)
                {
                    // An unknown user, or one without a company code, leads to the organization
                    // list preset with the link's code instead of a login.
                    if (user == null || user.CompanyCode == null)
                    {
                        await App.Database.ClearUserSelection();

                        // Show organization page
                        await rootNavigation.PushAsync(new OrganizationsPage(code, null));

                        // Called after the push so the new page is on top and survives as the only
                        // page.
                        ClearNavigationStack(rootNavigation); // Clear the navigation stack if user is null

                        return; // Stop here, don't go to login page
                    }

                    // 1. Deselect all users first
                    await App.Database.ClearUserSelection();

                    // 2. Mark this user as current
                    user.IsCurrentUser = true; // set the current user
                    // The chosen user is saved as current before LoginPage is created.
                    await App.Database.InsertOrUpdateUserLogin(user); // this updates DB

                    // 3. Navigate to login page
                    await rootNavigation.PushAsync(new LoginPage(true, false));

                    ClearNavigationStack(rootNavigation); // Clear the navigation stack
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the handler ends without further navigation.
                Common.Utils.LogError("OnAppLinkRequestReceived", ex);
            }
        }

        private void ClearNavigationStack(NavigationPage navigationPage)
        {
            try
            {
                // The stack is copied to a list first because RemovePage changes the live stack
                // during the loop.
                var pages = navigationPage.Navigation.NavigationStack.ToList();

                // Stops before the last item so the top page stays; for example, a stack of Intro,
                // Login, Organizations leaves only Organizations.
                for (int i = 0; i < pages.Count - 1; i++)
                {
                    var page = pages[i];
                    navigationPage.Navigation.RemovePage(page);
                }
            }
            catch (Exception ex)
            {
                // A failed removal is logged, and any pages not yet removed stay on the stack.
                Common.Utils.LogError("ClearNavigationStack", ex);
            }
        }
    }
}
