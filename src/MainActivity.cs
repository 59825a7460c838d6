using Android.App;
using Android.Content.PM;
using Android.Gms.Extensions;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using GarreZo.Common;
using Firebase.Messaging;
using Java.Interop;
using Microsoft.Maui.Storage;

namespace GarreZo
{
    /// <summary>
    /// Locks the activity to portrait and handles size, orientation, UI mode and density changes
    /// itself, so these changes leave the activity running and its state kept.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, ScreenOrientation = ScreenOrientation.Portrait)]
	/// <summary>
	/// Android application entry point
	/// </summary>
	public class MainActivity : MauiAppCompatActivity
	{
	}
}
