using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Extensions;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using GarreZo.Common;
using Firebase.Messaging;
using Java.Interop;
using Microsoft.Maui.Storage;
using Android.Webkit;
using Plugin.Fingerprint;

namespace GarreZo
{
    /// <summary>
    /// Locks the activity to portrait and handles size, orientation, UI mode and density changes
    /// itself, so these changes leave the activity running and its state kept.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, ScreenOrientation = ScreenOrientation.Portrait)]
	[IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "https", DataHosts = new[] { "www.tracker.example", "ca.tracker.example", "www.stgtracker.example" }, AutoVerify = true)]
	/// <summary>
	/// Android application entry point
	/// </summary>
	public class MainActivity : MauiAppCompatActivity
	{
		/// <summary>
		/// Raised each time the activity comes back to the front, e.g. from the system settings.
		/// </summary>
		public static event Action AppBecameActive;

		/// <summary>
		/// The web view's pending file chooser, answered by HybridWebChromeClient.
		/// </summary>
		public IValueCallback _uploadMessage;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			CrossFingerprint.SetCurrentActivityResolver(() => Microsoft.Maui.ApplicationModel.Platform.CurrentActivity);
			HandleIntent(Intent);
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);
			HandleIntent(intent);
		}

		protected override void OnResume()
		{
			base.OnResume();
			AppBecameActive?.Invoke();
		}

		/// <summary>
		/// A portal link with ?app= goes to the app as an app link; a tapped notification's data,
		/// which MyFirebaseMessagingService put on the intent as extras, goes to OnNotificationTapped.
		/// </summary>
		void HandleIntent(Intent intent)
		{
			if (intent?.Action == Intent.ActionView && intent.Data?.GetQueryParameter("app") != null)
			{
				Microsoft.Maui.Controls.Application.Current?.SendOnAppLinkRequestReceived(new Uri(intent.Data.ToString()));
			}
			else if (intent?.Extras is Bundle extras && extras.ContainsKey("Application"))
			{
				App.OnNotificationTapped(extras.KeySet().ToDictionary(key => key, key => extras.GetString(key)));
			}
		}
	}
}
