using System;
using Android.Runtime;
using Com.Android.Installreferrer.Api;
using InstallReferrerClient = Com.Android.Installreferrer.Api.InstallReferrerClient;

namespace GarreZo.Platforms.Android.Handlers
{
    /// <summary>
    /// Forwards the install referrer client's callbacks to these actions. Both must be assigned
    /// before the client connects.
    /// </summary>
    internal sealed class InstallReferrerStateListenerImpl : Java.Lang.Object, IInstallReferrerStateListener
    {
        public Action<int>? InstallReferrerSetupFinished;
        public Action? InstallReferrerServiceDisconnected;

        public void OnInstallReferrerServiceDisconnected() => InstallReferrerServiceDisconnected.Invoke();

        /// <summary>
        /// p0 is the setup response code, passed through unchanged.
        /// </summary>
        public void OnInstallReferrerSetupFinished(int p0) => InstallReferrerSetupFinished.Invoke(p0);
    }
}
