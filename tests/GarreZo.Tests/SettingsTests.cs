/*
 * Covers the user-facing settings. The language radio buttons retitle the intro and login at once
 * and carry over to the next start and the enrollment. The accessibility overlay's font size and
 * dark-theme switch apply across pages and are stored as JSON on the current user. Themed checks
 * which theme dictionaries are merged, so tests can wait for the light and dark ones to swap when
 * the device theme changes.
 */
using Device;
using GarreZo.Models.SQLite;
using GarreZo.Themes;
using GarreZo.View;
using GarreZo.ViewModels;
using Newtonsoft.Json;

namespace GarreZo.Tests;

/// <summary>Language, accessibility and the device theme.</summary>
public class SettingsTests
{
    /// <summary>
    /// True when any merged resource dictionary is of type T.
    /// </summary>
    static bool Themed<T>() => Application.Current.Resources.MergedDictionaries.OfType<T>().Any();

    [Fact]
    public async Task A_language_choice_changes_every_text_and_is_kept_for_the_next_start_and_the_enrollment()
    {
        await Host.Reset();
        var intro = Host.Start().Top();
        intro.Find<RadioButton>(r => (string)r.Content == "Español").IsChecked = true;
        // Picking Español retitles the intro button at once, with no restart.
        Assert.Equal("Escanear código QR", intro.Find<Button>().Text);
        // A fresh Host.Start shows the welcome in Spanish, so the choice was stored.
        Assert.Equal("Bienvenido", Host.Start().Top().Find<Label>().Text);

        Host.Enrollment("acme", current: true, release: "v2");
        var (_, login, _) = await Host.OpenLogin();
        var signIn = login.Find<Button>(b => b.Text == "Sign in");
        login.Find<RadioButton>(r => (string)r.Content == "Español").IsChecked = true;
        Assert.Equal("Iniciar sesión", signIn.Text);
        var user = App.Database.GetCurrentUser();
        // The language choice made on the login is saved on the enrollment's user record,
        // alongside its web app.
        Assert.Equal(("es", "parentportal"), (user.Language, user.WEB_APP));
    }

    [Fact]
    public async Task The_overlays_font_size_and_theme_apply_app_wide_and_are_kept_with_the_user_and_cancel_only_hides()
    {
        await Host.Reset();
        Host.Enrollment("acme", current: true, release: "v2");
        var (window, login, _) = await Host.OpenLogin();
        var vm = (LoginViewModel)login.BindingContext;
        // Searching from the Switch's grandparent keeps the OK and Cancel lookups inside the
        // accessibility overlay.
        var overlay = login.Find<Switch>().Parent.Parent;

        login.Find<Button>(b => b.Text == vm.AccessibilityText).Click();
        login.Find<RadioButton>(r => (string)r.Value == "small-font").IsChecked = true;
        overlay.Find<Button>(b => b.Text == vm.CancelText).Click();
        Assert.False(vm.OverLay);
        // Cancel only hides the overlay, and the small-font choice is not applied, so the entry
        // keeps size 15.
        Assert.Equal(15, login.Find<Entry>().FontSize);

        login.Find<Button>(b => b.Text == vm.AccessibilityText).Click();
        login.Find<RadioButton>(r => (string)r.Value == "large-font").IsChecked = true;
        login.Find<Switch>().IsToggled = true;
        overlay.Find<Button>(b => b.Text == vm.OkText).Click();
        // OK applies large-font, which gives the entry 19, and the toggled switch brings in the
        // dark dictionary.
        Assert.Equal(19, login.Find<Entry>().FontSize);
        await Host.Until(Themed<DarkTheme>, "the dark dictionary");
        var user = App.Database.GetCurrentUser();
        var kept = JsonConvert.DeserializeObject<AccessibilitySettings>(user.AccessibilitySettingsJson);
        Assert.Equal(("large-font", true, "parentportal"), (kept.fontSize, kept.theme, user.WEB_APP));

        var organizations = new OrganizationsPage(null, null);
        await window.Page.Navigation.PushAsync(organizations);
        Assert.Equal(14, organizations.Find<Label>(l => l.Text == ((OrganizationsViewModel)organizations.BindingContext).Copyright).FontSize);
    }

    [Fact]
    public async Task The_device_theme_swaps_the_light_and_dark_dictionaries()
    {
        await Host.Reset();
        Host.Start();
        await Host.Until(Themed<LightTheme>, "the light dictionary");

        Phone.SetTheme(AppTheme.Dark);
        // Both conditions are awaited so the test proves the light dictionary was replaced, not
        // merely joined by the dark one.
        await Host.Until(() => Themed<DarkTheme>() && !Themed<LightTheme>(), "the dark dictionary alone");

        Phone.SetTheme(AppTheme.Light);
        await Host.Until(() => Themed<LightTheme>() && !Themed<DarkTheme>(), "the light dictionary alone");
    }
}
