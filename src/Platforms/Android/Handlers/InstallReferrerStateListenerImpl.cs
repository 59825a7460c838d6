/*
 * Adapts the Android install-referrer listener interface to two assignable delegates, so callers
 * receive setup results and disconnects as plain callbacks.
 */
using System;
using Android.Runtime;
using Com.Android.Installreferrer.Api;
using InstallReferrerClient = Com.Android.Installreferrer.Api.InstallReferrerClient;

namespace GarreZo.Platforms.Android.Handlers
{
    internal sealed class InstallReferrerStateListenerImpl : Java.Lang.Object, IInstallReferrerStateListener
    {
        public Action<int>? InstallReferrerSetupFinished;
        public Action? InstallReferrerServiceDisconnected;

        /// <summary>
        /// Both delegates must be set before the client calls back, since Invoke on a null delegate
        /// throws.
        /// </summary>
        public void OnInstallReferrerServiceDisconnected() => InstallReferrerServiceDisconnected.Invoke();

        /// <summary>
        /// The setup response code is passed through unchanged.
        /// </summary>
        public void OnInstallReferrerSetupFinished(int responseCode) => InstallReferrerSetupFinished.Invoke(responseCode);
    }
}
