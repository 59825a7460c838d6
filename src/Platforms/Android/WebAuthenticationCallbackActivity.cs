/*
 * Receives the browser's redirect at the end of a web authentication flow. Android starts it for
 * VIEW intents carrying this scheme, and the base activity hands the result back to MAUI's web
 * authenticator.
 */
using Android.App;
using Android.Content;
using Microsoft.Maui.Authentication;

namespace GarreZo.Platforms.Android
{
    [Activity(NoHistory = true, LaunchMode = global::Android.Content.PM.LaunchMode.SingleTop, Exported = true)]
    [IntentFilter(new[] { global::Android.Content.Intent.ActionView },
    Categories = new[] { global::Android.Content.Intent.CategoryDefault, global::Android.Content.Intent.CategoryBrowsable },
    DataScheme = CALLBACK_SCHEME)]
    public class WebAuthenticationCallbackActivity : WebAuthenticatorCallbackActivity
    {
        // Redirect URIs with this scheme are routed here.
        const string CALLBACK_SCHEME = "xamarinessentials";
    }
}
