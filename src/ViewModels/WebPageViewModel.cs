/*
 * Supports a web page screen. The constructor loads the current user from the local database, sets
 * the app language from it and exposes the user's profile fields for binding, while two commands
 * push the login and organization pages. The screen can also register the device for Firebase push
 * messages, sending the token to the API only when the token or the user-and-company key has
 * changed, or when registration is forced. Token and key are stored in preferences only after the
 * API reports success. Swipe-back gestures are passed on to an action that can be assigned.
 */
using System;
using GarreZo.Common;
using GarreZo.Services;
using GarreZo.View;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Plugin.Firebase.CloudMessaging;
using System.Threading.Tasks;
using Thickness = Microsoft.Maui.Thickness;

namespace GarreZo.ViewModels;

public class WebPageViewModel : BaseViewModel
{
    private IApiService _apiService;
    public Action SwipeBackAction { get; set; }

    private UrlWebViewSource _source;

    public Command LogOutCommand { get; }
    public Command OrgListCommand { get; }

    public string PoorNetworkToast => Common.Utils.GetText("home.poornetwork");
    public UrlWebViewSource Source
    {
        get { return _source; }
        set { SetProperty(ref _source, value, nameof(Source)); }
    }

    private Microsoft.Maui.Thickness _backButtonMarhin = new Microsoft.Maui.Thickness(7, 13, 0, 0);
    public Microsoft.Maui.Thickness BackButtonMargin { get { return _backButtonMarhin; } set { SetProperty(ref _backButtonMarhin, value, nameof(BackButtonMargin)); } }

    private GarreZo.Models.SQLite.UserLogin user;
    public string Email => user?.userName;
    public string FullName => user?.FullName;
    public string CompanyCode => user?.CompanyCode;
    public string CompanyName => user?.CompanyName;
    public string CompanyProgram => user?.CompanyProgram;
    public string ImageString => user?.ImageString;
    public ImageSource Icon => user?.Icon;
    public ImageSource  Photo => user?.Photo;

    /// <summary>
    /// An exception from any step is written to the console and swallowed, so if the database call
    /// throws, both commands and _apiService stay null.
    /// </summary>
    public WebPageViewModel()
    {
        try
        {

            user = App.Database.GetCurrentUser();
            // When no user is found, the shared language code becomes null.
            Utils.LanguageCode = user?.Language;
            LogOutCommand = new Command(onLogout);
            OrgListCommand = new Command(onOrgChange);

            _apiService = ServiceHelper.GetService<IApiService>();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }


    public void onLogout()
    {
        Navigation.PushAsync(new LoginPage(false, false));
    }

    public void onOrgChange()
    {
        Navigation.PushAsync(new OrganizationsPage(null, null));
    }


    public async Task InitializeFirebaseAsync(bool forceRegister = false)
    {
        try
        {
            var savedToken = Preferences.Get("FCM_TOKEN", string.Empty);
            var FCMKey = Preferences.Get("FCM_KEY", string.Empty);

            // Permission is requested on every call; if it is not granted, nothing else runs and
            // saved preferences stay as they were.
            var status = await Permissions.RequestAsync<Permissions.PostNotifications>();
            if (status == PermissionStatus.Granted)
            {
                await CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();
                var token = await CrossFirebaseCloudMessaging.Current.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    // The key joins userName and CompanyCode, so "user1" with "C1" gives
                    // "user1C1"; switching company changes the key and forces a new registration
                    // even when the token is unchanged.
                    if ((savedToken != token) || forceRegister || FCMKey != user?.userName + user?.CompanyCode)
                    {
                        var saveFCM = await RegisterDeviceAsync(token);
                        // Preferences change only on success, so a failed registration is tried
                        // again on the next call.
                        if (saveFCM)
                        {
                            Preferences.Set("FCM_TOKEN", token);
                            Preferences.Set("FCM_KEY", user?.userName + user?.CompanyCode);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"InitializeFirebaseAsync Error: {ex}");
        }
    }

    /// <summary>
    /// Returns false when there is no API service, no access token or an exception, which is
    /// logged; otherwise it returns the API's success flag and drops the result and status.
    /// </summary>
    private async Task<bool> RegisterDeviceAsync(string token)
    {
        try
        {
            if (_apiService != null)
            {
                if (!string.IsNullOrEmpty(user?.access_token))
                {
                    var (success, result, status) = await _apiService.FCMDeviceRegistrationAsync(token, user);
                    return success;
                }
            }
        }
        catch (Exception ex)
        {
            Utils.LogError("FCMDeviceRegistartion", ex);
        }
        return false;
    }


    /// <summary>
    /// Each read creates a new Command; running it does nothing while SwipeBackAction is unset.
    /// </summary>
    public Command SwipeBackCommand
    {
        get { return new Command(() => { SwipeBackAction?.Invoke(); }); }
    }
}
