/*
 * Exercises the signed-in portal page end to end. OpenHome sets up a signed-in acme enrollment and
 * the home redirect, starts the app and pushes a HomeWebPage. OpenScanner builds on OpenHome by
 * sending a scan request through the web view and waiting for the scanner page. Tests feed portal
 * messages and notifications through Phone.WebView and App, then check the scripts sent back, the
 * current database user and the navigation stack. Photo writes solid-colour JPEG pages for the
 * scanner tests, and each test starts with Host.Reset before opening anything.
 */
using System.Text;
using Device;
using GarreZo.Common;
using GarreZo.Models;
using GarreZo.View;
using GarreZo.ViewModels;
using SkiaSharp;

namespace GarreZo.Tests;

/// <summary>The portal inside the app, its document scan and notifications.</summary>
public class PortalHomeTests
{
    static async Task<(Window, HomeWebPage)> OpenHome()
    {
        // The enrollment, its sign-in and the home redirect are all set up before Host.Start, so
        // the started app already has them.
        await Host.Enrollment("acme", current: true, release: "v2").SignedIn("ann@example.com", "Secret-1");
        Utils.RedirectURL = "home";
        var window = Host.Start();
        await Host.Refreshed();
        var home = new HomeWebPage();
        // The page is pushed over whatever the start shows, and the tests then read its view model
        // straight from BindingContext.
        await window.Page.Navigation.PushAsync(home);
        return (window, home);
    }

    /// <summary>The portal asks for a document scan, as it does with SCAN_DOCUMENT#&lt;MB&gt;#&lt;id&gt;.</summary>
    static async Task<(Window, HomeWebPage, DocScanPage)> OpenScanner(string id)
    {
        var (window, home) = await OpenHome();
        Phone.WebView.Send($"SCAN_DOCUMENT#5#{id}");
        // Host.Until polls the condition, and the text describes what is being waited for.
        await Host.Until(() => window.Top() is DocScanPage, "the document scanner");
        return (window, home, (DocScanPage)window.Top());
    }

    static string Photo(SKColor color)
    {
        // The N format gives 32 hex digits with no hyphens, so each call writes a page file of its
        // own.
        var path = Path.Combine(FileSystem.CacheDirectory, $"page-{Guid.NewGuid():N}.jpg");
        // The page is 400 by 600 pixels, so the crop answer 0,0,200,300 keeps its top-left quarter
        // and the result measures 200 by 300.
        using var bitmap = new SKBitmap(400, 600);
        bitmap.Erase(color);
        using (var file = File.Create(path))
            bitmap.Encode(file, SKEncodedImageFormat.Jpeg, 90);
        return path;
    }

    [Fact]
    public async Task The_signed_in_portal_loads_postlogin_with_the_adult_and_acts_on_the_portals_messages()
    {
        await Host.Reset();
        var (window, home) = await OpenHome();
        Assert.True(home.IsUserAuthenicated);
        // A signed-in home loads the postlogin address rather than the login page.
        Assert.Equal("https://www.tracker.example/parentportal/postlogin", ((WebPageViewModel)home.BindingContext).Source.Url);
        Assert.Equal("42", App.Database.GetCurrentUser().adultID);

        Phone.WebView.Send("LANGUAGE#es");
        Assert.Equal("es", App.Database.GetCurrentUser().Language);

        // A data URI with a base64 payload, followed by '#' and a file name; the text is expected
        // to be written under that name in the local application data folder.
        Phone.WebView.Send("data:text/plain;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes("permission slip")) + "#slip.txt");
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "slip.txt");
        Assert.Equal("permission slip", File.ReadAllText(file));
        // Share opens the file just written.
        home.FindByName<Button>("btnShare").Click();
        Assert.Contains(file, Phone.Opened);

        Phone.WebView.Send("GET_FCM_TOKEN");
        // The test host has no push token, so the portal is expected to receive an empty string.
        await Host.Until(() => Phone.WebView.Scripts.Contains("window.receiveFCMToken('')"), "the token sent to the portal");

        Phone.WebView.Send("LOGOUT");
        // After LOGOUT, the login must be the only page left on the stack, not just the top one.
        await Host.Until(() => window.Top() is LoginPage && window.Page.Navigation.NavigationStack.Count == 1, "the login alone");
    }

    [Fact]
    public async Task Without_internet_the_portal_goes_back_to_the_login()
    {
        await Host.Reset();
        Phone.Network = NetworkAccess.None;
        var (window, home) = await OpenHome();
        await Host.Until(() => window.Top() is LoginPage, "the login instead of the portal");
        // Offline, the view model never gets a Source, even though the login replaced the portal.
        Assert.Null(((WebPageViewModel)home.BindingContext).Source);
    }

    [Fact]
    public async Task Scanned_pages_reach_the_portal_as_one_pdf_and_an_upload_without_pages_is_refused()
    {
        await Host.Reset();
        var (window, home, scanner) = await OpenScanner("consent-form");
        var vm = (DocScanViewModel)scanner.BindingContext;
        // The upload button is found by the view model's Confirm text, so the lookup follows the
        // active language.
        var upload = scanner.Find<Button>(b => b.Text == vm.Confirm);

        upload.Click();
        // With no pages added, the refusal message shows and nothing is sent; the '|' matches the
        // separator before a message's text in a Phone.Screen entry.
        Assert.Contains("|" + Utils.GetText("doc_scan.no_document"), Phone.Screen);

        vm.AddItem(new ScannedDoc(Photo(SKColors.Red)));
        vm.AddItem(new ScannedDoc(Photo(SKColors.Blue)));
        upload.Click();
        // Both pages are expected to arrive as one script call, not one per page.
        await Host.Until(() => Phone.WebView.Scripts.Any(s => s.StartsWith("documentScanned(")), "the document sent to the portal");
        Assert.Same(home, window.Top());
        var script = Phone.WebView.Scripts.Single(s => s.StartsWith("documentScanned("));
        // The script has the form documentScanned("<data>","consent-form"), so splitting on quotes
        // leaves the base64 data at index 1 and the id at index 3.
        var parts = script.Split('"');
        // The decoded bytes start with the PDF file header.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String(parts[1]), 0, 4));
        Assert.Equal("consent-form", parts[3]);
        // The generated PDF path is cleared once the document has been sent.
        Assert.Null(Utils.PDF_PATH);

        // Left with its document, the scanner gives way to the portal at once; the document follows.
        Phone.WebView.Send("SCAN_DOCUMENT#5#second");
        await Host.Until(() => window.Top() is DocScanPage, "the second scan");
        vm = (DocScanViewModel)window.Top().BindingContext;
        vm.AddItem(new ScannedDoc(Photo(SKColors.Green)));
        vm.GenerateDocument(SKFilterQuality.High);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        await window.Page.Navigation.PopAsync();
        // Popping must return within one second even though the document is still being generated.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1), $"the portal shown after {watch.Elapsed}");
        // The id is the last argument, so the second upload is matched by its closing "second".
        await Host.Until(() => Phone.WebView.Scripts.Any(s => s.EndsWith("\"second\");")), "the second document sent");
    }

    [Fact]
    public async Task Pages_are_selected_cropped_to_a_new_file_and_deleted_with_the_next_page_selected()
    {
        await Host.Reset();
        var (_, _, scanner) = await OpenScanner("id");
        var vm = (DocScanViewModel)scanner.BindingContext;
        var first = new ScannedDoc(Photo(SKColors.Red));
        var second = new ScannedDoc(Photo(SKColors.Green));
        vm.AddItem(first);
        vm.AddItem(second);

        vm.SelectTapped.Execute(first);
        var original = first.Path;
        // The crop rectangle is queued before EditTapped, so the crop prompt finds its answer
        // waiting.
        Phone.Answers.Enqueue("0,0,200,300");
        vm.EditTapped.Execute(null);
        // Cropping writes a new file and moves the selected path to it.
        await Host.Until(() => vm.SelectedImagePath != original, "the cropped page");
        using (var cropped = SKBitmap.Decode(first.Path))
            Assert.Equal((200, 300), (cropped.Width, cropped.Height));
        // The uncropped file is removed only after the new one exists.
        await Host.Until(() => !File.Exists(original), "the uncropped file deleted");

        // Deleting the selected first page moves the selection to the page after it.
        vm.DeleteTapped.Execute(null);
        Assert.Same(second, vm.SelectedDoc);
        // Only the second page remains, and the list still ends with the entry whose path is
        // vm.scanImage.
        Assert.Equal(new[] { second.Path, vm.scanImage }, vm.Images.Select(i => i.Path));
    }

    [Fact]
    public async Task A_notification_for_the_current_organization_reaches_the_portal_and_a_tapped_one_for_another_or_with_none_current_opens_its_login()
    {
        await Host.Reset();
        var (window, home) = await OpenHome();
        var other = Host.Enrollment("kc-indy", current: false, release: "v2");

        // " ACME " is padded and upper-case, yet it matches acme, and the portal receives the
        // dictionary unchanged as JSON.
        App.OnNotificationReceived(new Dictionary<string, string> { ["Application"] = " ACME ", ["Title"] = "Field trip" });
        await Host.Until(() => Phone.WebView.Scripts.Contains("window.recievedNativeNotification({\"Application\":\" ACME \",\"Title\":\"Field trip\"});"), "the notification in the portal");
        App.OnNotificationReceived(new Dictionary<string, string> { ["Application"] = "kc-indy", ["Title"] = "Closed" });
        // A notification received for a non-current organization is not forwarded to the portal.
        Assert.DoesNotContain(Phone.WebView.Scripts, s => s.Contains("Closed"));

        App.OnNotificationTapped(new Dictionary<string, string> { ["Application"] = "kc-indy" });
        await Host.Until(() => window.Top() is LoginPage { BindingContext: LoginViewModel }, "the other organization's login");
        // Tapping another organization's notification makes that enrollment current before its
        // login opens.
        Assert.Equal(other.pk_id, App.Database.GetCurrentUser().pk_id);
        var login = window.Top();
        login.Find<Entry>(e => !e.IsPassword).Text = "raj@example.com";
        login.Find<Entry>(e => e.IsPassword).Text = "Secret-2";
        login.Find<Button>(b => b.Text == ((LoginViewModel)login.BindingContext).LoginText).Click();
        await Host.Until(() => window.Top() is HomeWebPage, "the portal of the other organization");
        // A sign-in that follows a tapped notification redirects the portal to communication
        // instead of home.
        Assert.Equal("communication", Utils.RedirectURL);

        // With no current user, the acme notification below is not forwarded, and tapping it opens
        // acme's login and makes acme current.
        await App.Database.ClearUserSelection();
        App.OnNotificationReceived(new Dictionary<string, string> { ["Application"] = "acme", ["Title"] = "Snow day" });
        Assert.DoesNotContain(Phone.WebView.Scripts, s => s.Contains("Snow day"));
        App.OnNotificationTapped(new Dictionary<string, string> { ["Application"] = "acme" });
        await Host.Until(() => window.Top() is LoginPage && App.Database.GetCurrentUser()?.CompanyCode == "acme", "acme's login with none current");
    }
}
