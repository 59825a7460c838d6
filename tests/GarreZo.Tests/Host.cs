using Device;
using GarreZo.Common;
using GarreZo.Models.SQLite;
using GarreZo.View;
using GarreZo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SQLite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarreZo.Tests;

/// <summary>
/// The phone under every test, and the app started on it as Android starts it.
/// </summary>
public static class Host
{
    static Host()
    {
        // The app waits on its HTTP replies on pool threads (HTTP.GET); enough of them keep its
        // background writes prompt.
        ThreadPool.SetMinThreads(32, 32);
        Phone.Start(Path.Combine(Path.GetTempPath(), $"garrezo-tests-{Environment.ProcessId}"));
        _ = App.Database;
    }

    /// <summary>
    /// A phone with the app installed and nothing saved yet, once what the last test's pages still
    /// had running (a login page's feature refresh) has written nothing for a second.
    /// </summary>
    public static async Task Reset()
    {
        using (var db = new SQLiteConnection(Utils.DatabasePath))
        {
            for (var quiet = 0; quiet < 4; quiet++)
            {
                if (db.Table<UserLogin>().Count() + db.Table<OrganizationDB>().Count() > 0)
                {
                    db.DeleteAll<UserLogin>();
                    db.DeleteAll<OrganizationDB>();
                    quiet = -1;
                }
                await Task.Delay(250);
            }
        }
        Phone.Settings.Clear();
        Phone.Answers.Clear();
        Phone.Screen.Clear();
        Phone.Opened.Clear();
        Phone.WebView.Scripts.Clear();
        Phone.Network = NetworkAccess.Internet;
        Phone.Fingerprint.Enrolled = false;
        Phone.Fingerprint.Asked = 0;
        Utils.LanguageCode = "en";
        Utils.RedirectURL = "";
        Utils.PDF_PATH = null;
        Utils.BiometricCancelledByUser = false;
    }

    public static Window Start()
    {
        var services = MauiProgram.CreateMauiApp().Services;
        var window = (Window)services.GetRequiredService<IApplication>().CreateWindow(null);
        Phone.Show(window);
        return window;
    }

    /// <summary>
    /// The start's login page, once its feature refresh has saved the portal names on an acme
    /// enrollment saved with release v2's names, so no older copy is written after the test acts.
    /// </summary>
    public static async Task<(Window, LoginPage, LoginViewModel)> OpenLogin()
    {
        var window = Start();
        var login = Assert.IsType<LoginPage>(window.Top());
        await Until(() => login.BindingContext is LoginViewModel, "the login page appeared");
        await Refreshed();
        return (window, login, (LoginViewModel)login.BindingContext);
    }

    public static Task Refreshed() => Until(() => App.Database.GetCurrentUser()?.WEB_APP == "parentportal", "the features refreshed");

    public static Page Top(this Window window) => window.Page.Navigation.NavigationStack.Last();

    public static T Find<T>(this Element root, Func<T, bool> match = null) where T : Element =>
        root.GetVisualTreeDescendants().OfType<T>().First(e => match == null || match(e));

    public static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition(), what);
    }

    public static void Click(this Button button) => ((IButtonController)button).SendClicked();

    /// <summary>The user taps a view's gesture recognizer (a double tap for one that needs two).</summary>
    public static void Tap(this Microsoft.Maui.Controls.View view, int recognizer = 0) =>
        typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(view.GestureRecognizers[recognizer], new object[] { view, null });

    /// <summary>What the portal stand-in kept from the app's posts to one endpoint.</summary>
    public static List<JObject> Received(string endpoint) =>
        File.ReadAllLines(Environment.GetEnvironmentVariable("PORTAL_RECEIVED")).Select(JObject.Parse)
            .Where(line => (string)line["endpoint"] == endpoint).ToList();

    /// <summary>A user signed in at the portal, as the sign-in leaves the enrollment.</summary>
    public static async Task<UserLogin> SignedIn(this UserLogin user, string email, string password)
    {
        using var client = new HttpClient();
        var reply = await client.PostAsync($"{user.API_URL}/{user.API_AUTH}/{user.CompanyCode}/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = email, ["password"] = password,
        }));
        user.userName = email;
        user.access_token = (string)JObject.Parse(await reply.Content.ReadAsStringAsync())["access_token"];
        await App.Database.InsertOrUpdateUserLogin(user);
        return user;
    }

    /// <summary>An enrollment saved as the lookup saves it, for the portal stand-in's data.</summary>
    public static UserLogin Enrollment(string code, bool current, string release = "")
    {
        var user = new UserLogin
        {
            pk_id = Guid.NewGuid().ToString(),
            CompanyCode = code,
            CompanyName = code,
            BASE_URL = Utils.GetBaseURL(),
            WEB_APP = "parentportal" + release,
            API_URL = Utils.GetAPI_URL(release),
            API_AUTH = Utils.GetAPI_Name("Authentication", release),
            API_LOC = Utils.GetAPI_Name("Location", release),
            API_DEM = Utils.GetAPI_Name("Demographics", release),
            API_COM = Utils.GetAPI_Name("Communication", release),
            API_CUST = Utils.GetAPI_Name("Customer", release),
            Language = "en",
            IsCurrentUser = current,
        };
        App.Database.InsertOrUpdateUserLogin(user);
        return user;
    }
}
