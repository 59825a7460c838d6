/*
 * Checks what the app posts to the test host through Host.Received: error reports from
 * Utils.LogError, and push-device registrations from the IApiService resolved after Host.Start. It
 * also checks that one HTTP instance sends only the current language on a later request.
 */
using Device;
using GarreZo.Common;
using GarreZo.Services;

namespace GarreZo.Tests;

/// <summary>What the app posts to the portal: error reports and the device registration.</summary>
public class PortalTests
{
    [Fact]
    public async Task Error_reports_are_posted_when_online_and_not_when_offline()
    {
        await Host.Reset();
        var user = Host.Enrollment("acme", current: true);
        user.userName = "ann@example.com";
        App.Database.InsertOrUpdateUserLogin(user);
        // The GUID suffixes let each report be told apart from any others the host has received.
        var online = $"online-{Guid.NewGuid()}";
        var offline = $"offline-{Guid.NewGuid()}";

        Utils.LogError(online, new InvalidOperationException("disk full"));
        Phone.Network = NetworkAccess.None;
        Utils.LogError(offline, new InvalidOperationException("disk full"));

        // Only the report logged while online reaches the host, carrying the organization code,
        // the user name and the device info.
        var report = Assert.Single(Host.Received("errorlog"), r => (string)r["body"]["PageName"] == online);
        Assert.Equal("acme", (string)report["code"]);
        Assert.Equal("ann@example.com", (string)report["body"]["UserName"]);
        Assert.Equal(App.DEVICE_INFO, (string)report["body"]["Device"]);
        // The stack trace field starts with the exception message followed by " -> ".
        Assert.StartsWith("disk full -> ", (string)report["body"]["StackTrace"]);
        Assert.DoesNotContain(Host.Received("errorlog"), r => (string)r["body"]["PageName"] == offline);
    }

    [Fact]
    public async Task A_reused_http_client_asks_in_the_current_language_only()
    {
        await Host.Reset();
        var http = new HTTP();
        var url = $"{Utils.GetAPI_URL("")}/Customer/acme/feature";
        Utils.LanguageCode = "es";
        // The first response is disposed so the same client can be reused for the second request.
        http.GET(url, null).Dispose();
        Utils.LanguageCode = "en";
        using var response = http.GET(url, null);
        // Assert.Single fails if the earlier es value were still on the reused client alongside
        // en.
        Assert.Equal("en", Assert.Single(response.RequestMessage.Headers.AcceptLanguage).Value);
    }

    [Fact]
    public async Task Device_registration_is_kept_for_a_signed_in_user_and_refused_without_a_valid_token()
    {
        await Host.Reset();
        var user = await Host.Enrollment("acme", current: true).SignedIn("ann@example.com", "Secret-1");
        Host.Start();
        var api = ServiceHelper.GetService<IApiService>();
        var token = $"fcm-{Guid.NewGuid()}";

        // The call returns a success flag, a middle value the tests ignore, and an HTTP status.
        var (success, _, _) = await api.FCMDeviceRegistrationAsync(token, user);
        Assert.True(success);
        var kept = Assert.Single(Host.Received("fcmdevice"), r => (string)r["body"]["fcmToken"] == token);
        Assert.Equal("ann@example.com", (string)kept["user"]);
        // The device name sent is the app's platform value.
        Assert.Equal(App.DEVICE_PLATFORM, (string)kept["body"]["deviceName"]);

        user.access_token = "forged";
        // With a forged token the host refuses the registration, and the status is reported as
        // Unauthorized.
        var (refused, _, status) = await api.FCMDeviceRegistrationAsync($"fcm-{Guid.NewGuid()}", user);
        Assert.False(refused);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, status);
    }
}
