using System.Runtime.InteropServices;
using Device;
using GarreZo.Common;
using GarreZo.View;
using GarreZo.ViewModels;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace GarreZo.Tests;

/// <summary>Organization codes: scanned, looked up and enrolled, managed, from an app link.</summary>
public class OrganizationTests
{
    static string QrImage(string text)
    {
        var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 300, Height = 300 } }.Write(text);
        using var bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
        var path = Path.Combine(Path.GetTempPath(), $"qr-{Guid.NewGuid():N}.png");
        using (var file = File.Create(path))
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        return path;
    }

    /// <summary>
    /// Returns the pushed page with its own type, so a test can reach the page's controls and
    /// BindingContext without a cast.
    /// </summary>
    static async Task<T> Push<T>(Window window, T page) where T : Page
    {
        await window.Page.Navigation.PushAsync(page);
        return page;
    }

    [Fact]
    public async Task A_scanned_code_opens_its_saved_login_or_the_lookup_and_an_empty_typed_code_does_nothing()
    {
        await Host.Reset();
        var saved = Host.Enrollment("acme", current: false);
        var window = Host.Start();

        await Push(window, new QRCodeScanPage());
        // The code in the app query is upper case while the saved enrollment is "acme", so the
        // match must ignore case.
        Phone.Camera.PointAt(QrImage("https://www.tracker.example/parentportal/?app=ACME"));
        // The stack count of one shows the saved code's login replaces the whole stack instead of
        // being pushed over the scanner.
        await Host.Until(() => window.Top() is LoginPage && window.Page.Navigation.NavigationStack.Count == 1, "the saved code's login alone");
        Assert.Equal(saved.pk_id, App.Database.GetCurrentUser().pk_id);

        await Push(window, new QRCodeScanPage());
        // Here the code comes from the link's path, not a query, and the next assertion shows it
        // arrives at the lookup lower-cased.
        Phone.Camera.PointAt(QrImage("https://garrezo.com/NewSchool/enroll"));
        await Host.Until(() => window.Top() is OrganizationsPage, "the lookup of the unknown code");
        Assert.Equal("newschool", ((OrganizationsViewModel)window.Top().BindingContext).CompanyCode);

        var scanner = await Push(window, new QRCodeScanPage());
        // The empty answer is queued before the tap because the prompt takes its reply from the
        // answer queue when it opens.
        Phone.Answers.Enqueue("");
        // The typed-code button is found as the only button with two recognizers, and the second
        // of them is tapped.
        scanner.Find<Button>(b => b.GestureRecognizers.Count == 2).Tap(recognizer: 1);
        await Host.Until(() => Phone.Screen.Contains("Enroll|Company code?"), "the typed-code prompt");
        // An empty typed code neither pushes nor pops a page, so the scanner stays on top.
        Assert.Same(scanner, window.Top());

        scanner.FindByName<Button>("FlashlightButton").Click();
        Assert.True(scanner.FindByName<BarcodeScanning.CameraView>("Camera").TorchOn);
        scanner.FindByName<Button>("CancelButton").Click();
        // Cancel pops the scanner, which uncovers the lookup page pushed by the second scan.
        await Host.Until(() => window.Top() is OrganizationsPage, "the scanner closed");
    }

    [Fact]
    public async Task A_plain_code_is_enrolled_as_the_current_user_with_its_portal_names()
    {
        await Host.Reset();
        var window = Host.Start();
        // The enroll dialog's name and description are filled from the portal's program reply for
        // acme.
        var page = await Push(window, new OrganizationsPage("acme", "QRCodeScan"));
        var vm = (OrganizationsViewModel)page.BindingContext;
        await Host.Until(() => vm.IsEnrollDialogeVisible, "the enroll dialog");
        Assert.Equal("Acme School District", vm.Name);
        Assert.Equal("Acme After School", vm.Description);

        page.Find<Button>(b => b.Command == vm.EnrollCommand).Click();
        await Host.Until(() => window.Top() is LoginPage, "the new enrollment's login");
        var user = App.Database.GetCurrentUser();
        Assert.Equal(("acme", "Acme School District", "Acme After School"), (user.CompanyCode, user.CompanyName, user.CompanyProgram));
        // These URLs and the plain API names are what the Utils helpers build for an organization
        // with an empty release.
        Assert.Equal(("https://www.tracker.example", "parentportal", "https://api.tracker.example"), (user.BASE_URL, user.WEB_APP, user.API_URL));
        Assert.Equal(("Authentication", "Location", "Demographics", "Communication", "Customer"), (user.API_AUTH, user.API_LOC, user.API_DEM, user.API_COM, user.API_CUST));
        // A non-empty ImageString shows the program's logo was saved with the enrollment.
        Assert.False(string.IsNullOrEmpty(user.ImageString));
    }

    [Fact]
    public async Task A_corporate_code_lists_its_programs_by_state_and_stays_saved_and_an_unknown_code_enrolls_nothing()
    {
        await Host.Reset();
        var window = Host.Start();
        var page = await Push(window, new OrganizationsPage("kidscorp", null));
        var vm = (OrganizationsViewModel)page.BindingContext;
        // Three groups are expected: IN, OH, and one whose state is null, which still gets its own
        // group.
        await Host.Until(() => vm.IsStateLoaded && vm.Programs.Count == 3, "the programs by state");
        Assert.Equal(new[] { "Indianapolis North" }, vm.Programs.Single(s => s.state == "IN").programs.Select(p => p.programName));
        // Dayton East comes before Columbus, so programs keep the order the portal serves them in
        // rather than being sorted by name.
        Assert.Equal(new[] { "Dayton East", "Columbus" }, vm.Programs.Single(s => s.state == "OH").programs.Select(p => p.programName));
        Assert.Equal(new[] { "Online Club" }, vm.Programs.Single(s => s.state == null).programs.Select(p => p.programName));

        page.Find<Label>(l => l.Text == "Dayton East").Tap();
        await Host.Until(() => vm.IsEnrollDialogeVisible, "the enroll dialog of the tapped program");
        // The tapped program's own code, kc-dayton, replaces the corporate code in the dialog.
        Assert.Equal(("kc-dayton", "Dayton East"), (vm.CompanyCode, vm.Description));

        var again = await Push(window, new OrganizationsPage(null, null));
        ((Microsoft.Maui.Controls.View)again.Find<Label>(l => l.Text == "kidscorp").Parent).Tap();
        await Host.Until(() => ((OrganizationsViewModel)again.BindingContext).IsStateLoaded, "the saved corporate code opened again");

        var unknown = await Push(window, new OrganizationsPage("nosuchcode", null));
        await Host.Until(() => Phone.Screen.Contains(Utils.GetText("organization.invalidqrcode")), "the invalid-code toast");
        Assert.False(((OrganizationsViewModel)unknown.BindingContext).IsEnrollDialogeVisible);
        // No UserLogin exists here, yet kidscorp was listed above, so the saved corporate code is
        // kept somewhere other than the enrollments.
        Assert.Empty(App.Database.GetUsers());
    }

    [Fact]
    public async Task Saved_enrollments_are_listed_newest_first_opened_by_a_tap_and_deleted()
    {
        await Host.Reset();
        var older = Host.Enrollment("acme", current: false);
        var newer = Host.Enrollment("kc-indy", current: true, release: "v2");
        var window = Host.Start();
        var page = Assert.IsType<OrganizationsPage>(window.Top());
        var vm = (OrganizationsViewModel)page.BindingContext;
        await Host.Until(() => vm.Items.Count == 2, "the saved enrollments");
        // The enrollment saved later is expected first.
        Assert.Equal(new[] { newer.pk_id, older.pk_id }, vm.Items.Select(u => u.pk_id));

        vm.DeleteTapped.Execute(vm.Items[0]);
        await Host.Until(() => vm.Items.Count == 1, "the deleted enrollment gone");
        // Only the database is checked, because the view model's list and the table must both lose
        // the deleted row.
        Assert.Equal(older.pk_id, Assert.Single(App.Database.GetUsers()).pk_id);

        // Setting SelectedItem stands in for the user tapping the remaining row.
        page.Find<CollectionView>().SelectedItem = vm.Items[0];
        await Host.Until(() => window.Top() is LoginPage, "the tapped enrollment's login");
        Assert.Equal(older.pk_id, App.Database.GetCurrentUser().pk_id);
    }

    [Fact]
    public async Task An_app_link_opens_the_saved_codes_login_or_the_lookup_alone_on_the_stack()
    {
        await Host.Reset();
        var saved = Host.Enrollment("acme", current: false, release: "v2");
        Host.Enrollment("kc-indy", current: true, release: "v2");
        var window = Host.Start();

        Application.Current.SendOnAppLinkRequestReceived(new Uri("https://www.tracker.example/parentportal/?app=acme:us"));
        // The ":us" suffix after the code still finds the saved acme enrollment, and its login
        // again replaces the whole stack.
        await Host.Until(() => window.Top() is LoginPage && window.Page.Navigation.NavigationStack.Count == 1, "the saved code's login alone");
        // The enrollment was saved with release v2's names, and Refreshed waits until the feature
        // refresh rewrites WEB_APP to "parentportal". That keeps its late write from landing after
        // the next link.
        await Host.Refreshed();
        Assert.Equal(saved.pk_id, App.Database.GetCurrentUser().pk_id);

        Application.Current.SendOnAppLinkRequestReceived(new Uri("https://www.tracker.example/parentportal/?app=unknown:us"));
        await Host.Until(() => window.Top() is OrganizationsPage && window.Page.Navigation.NavigationStack.Count == 1, "the lookup alone");
        // The unknown code leaves no enrollment current, not even the one the previous link made
        // current.
        Assert.Null(App.Database.GetCurrentUser());
    }
}
