/*
 * Signs in through the login page: password sign-in, including the local empty-field check and the
 * server's refusal, and fingerprint sign-in. Fingerprint sign-in is offered after a password
 * sign-in, then used on the next start, and left on the login when cancelled. Forgot-password
 * opens the portal signed out, even with the enrollment deleted. A Canadian enrollment's login
 * keeps new organization lookups on Canadian addresses.
 */
using Device;
using GarreZo.Common;
using GarreZo.View;
using GarreZo.ViewModels;

namespace GarreZo.Tests;

/// <summary>Sign in with the password and with a fingerprint.</summary>
public class SignInTests
{
    [Fact]
    public async Task Password_sign_in_opens_the_portal_signed_in_with_the_refreshed_names_and_shows_the_servers_refusal()
    {
        await Host.Reset();
        Host.Enrollment("acme", current: true, release: "v2");
        var (window, login, vm) = await Host.OpenLogin();
        login.FindByName<Button>("btnNotification").Click();
        await Host.Until(() => vm.ShowMessages, "the messages panel open");
        login.FindByName<Grid>("viewMessage").Find<ImageButton>().Tap();
        // The messages panel closes through the ImageButton inside viewMessage.
        await Host.Until(() => !vm.ShowMessages, "the messages panel closed");
        var password = login.Find<Entry>(e => e.IsPassword);
        var signIn = login.Find<Button>(b => b.Text == vm.LoginText);
        login.Find<Entry>(e => !e.IsPassword).Text = "ann@example.com";

        signIn.Click();
        // The password is still empty, so the message comes from the app and no request is needed.
        await Host.Until(() => Phone.Screen.Contains("|" + Utils.GetText("login.empty")), "the empty-field message");

        password.Text = "wrong";
        signIn.Click();
        await Host.Until(() => Phone.Screen.Contains("|The user name or password is incorrect."), "the server's message");
        Assert.Same(login, window.Top());
        // A refused sign-in leaves the user on the login with no stored token.
        Assert.Null(App.Database.GetCurrentUser().access_token);

        password.Text = "Secret-1";
        signIn.Click();
        // On success the portal replaces the login, leaving it alone on the stack.
        await Host.Until(() => window.Top() is HomeWebPage && window.Page.Navigation.NavigationStack.Count == 1, "the portal alone on the stack");
        var user = App.Database.GetCurrentUser();
        Assert.False(string.IsNullOrEmpty(user.access_token));
        Assert.Equal(7, user.user_id);
        // The user id and access type come from the server's response, not from the enrollment.
        Assert.Equal("Parent", user.accessType);
        Assert.Equal("home", Utils.RedirectURL);
        Assert.True(((HomeWebPage)window.Top()).IsUserAuthenicated);
        Assert.Equal("https://www.tracker.example/parentportal/postlogin", ((WebPageViewModel)window.Top().BindingContext).Source.Url);
    }

    [Fact]
    public async Task Fingerprint_is_offered_once_after_a_password_sign_in_then_signs_in_and_a_cancel_stays()
    {
        await Host.Reset();
        Host.Enrollment("acme", current: true, release: "v2");
        Phone.Fingerprint.Enrolled = true;
        var (window, login, vm) = await Host.OpenLogin();
        // A fresh login does not ask for the fingerprint before one password sign-in has happened.
        Assert.Equal(0, Phone.Fingerprint.Asked);
        login.Find<Entry>(e => !e.IsPassword).Text = "ann@example.com";
        login.Find<Entry>(e => e.IsPassword).Text = "Secret-1";
        // "Yes" is queued before the click, so the biometric question asked after the sign-in gets
        // it.
        Phone.Answers.Enqueue(Utils.GetText("common.yes"));
        login.Find<Button>(b => b.Text == vm.LoginText).Click();
        await Host.Until(() => window.Top() is HomeWebPage, "the portal opened");
        var user = App.Database.GetCurrentUser();
        Assert.True(user.IsBiometricAsked && user.IsBiometricEnabled);
        // The stored password must not contain the plain text.
        Assert.DoesNotContain("Secret-1", user.passwordEnc);

        Phone.Fingerprint.Next = Finger.Touch;
        window = Host.Start();
        await Host.Until(() => window.Top() is HomeWebPage, "the fingerprint signed in");
        Assert.Equal(1, Phone.Fingerprint.Asked);
        // The biometric question appears just once across both starts; the second start uses the
        // fingerprint without asking again.
        Assert.Single(Phone.Screen, line => line.EndsWith(Utils.GetText("login.biometric_question")));

        Phone.Fingerprint.Next = Finger.Cancel;
        (window, login, _) = await Host.OpenLogin();
        await Host.Until(() => Phone.Fingerprint.Asked == 2, "the fingerprint asked for");
        // A cancelled fingerprint is flagged, and the login stays on top.
        Assert.True(Utils.BiometricCancelledByUser);
        Assert.Same(login, window.Top());
    }

    [Fact]
    public async Task Forgot_password_opens_the_portal_signed_out_and_back_returns_to_the_login()
    {
        await Host.Reset();
        Host.Enrollment("acme", current: true, release: "v2");
        var (window, login, vm) = await Host.OpenLogin();
        login.Find<Button>(b => b.Text == vm.ForgotPasswordText).Click();
        await Host.Until(() => window.Top() is HomeWebPage, "the portal");
        var home = (HomeWebPage)window.Top();
        Assert.False(home.IsUserAuthenicated);
        // Forgot password opens the portal unauthenticated, with the forgotpassword redirect.
        Assert.Equal("forgotpassword", Utils.RedirectURL);

        home.SendBackButtonPressed();
        await Host.Until(() => window.Top() == login, "back on the login");

        // With its enrollment deleted meanwhile, the portal still opens.
        login.FindByName<Button>("orgPageButton").Click();
        await Host.Until(() => window.Top() is OrganizationsPage { BindingContext: OrganizationsViewModel { Items.Count: 1 } }, "the saved enrollment");
        var organizations = (OrganizationsViewModel)window.Top().BindingContext;
        // The only saved enrollment is deleted before returning to the login.
        organizations.DeleteTapped.Execute(organizations.Items[0]);
        await window.Page.Navigation.PopAsync();
        login.Find<Button>(b => b.Text == vm.ForgotPasswordText).Click();
        // Without an enrollment the portal still gets a Source to load.
        await Host.Until(() => window.Top() is HomeWebPage { BindingContext: WebPageViewModel { Source: not null } }, "the portal loading with no enrollment");
    }

    [Fact]
    public async Task A_canadian_enrollments_login_keeps_new_lookups_on_the_canadian_portal()
    {
        await Host.Reset();
        // The country code is ca when the enrollment is made and us afterwards, so only the
        // enrollment carries ca.
        Utils.SetSharedPreference("CountryCode", "ca");
        Host.Enrollment("acme", current: true, release: "v2");
        Utils.SetSharedPreference("CountryCode", "us");
        var (window, login, _) = await Host.OpenLogin();

        login.FindByName<Button>("orgPageButton").Click();
        await Host.Until(() => window.Top() is OrganizationsPage, "the organizations page");
        var organizations = (OrganizationsViewModel)window.Top().BindingContext;
        organizations.CompanyCode = "kc-indy";
        // The program info is fetched and awaited before EnrollCommand runs.
        await organizations.getProgramInfoAsync();
        organizations.EnrollCommand.Execute(null);
        await Host.Until(() => App.Database.GetCurrentUser()?.CompanyCode == "kc-indy", "the new enrollment");
        var user = App.Database.GetCurrentUser();
        // The new enrollment takes Canadian addresses from the login it came from, not from the
        // current us setting.
        Assert.Equal(("https://ca.tracker.example", "https://ca.tracker.example"), (user.BASE_URL, user.API_URL));
        Assert.Equal(("Apiv2Authentication", "ApiCustomer"), (user.API_AUTH, user.API_CUST));
    }
}
