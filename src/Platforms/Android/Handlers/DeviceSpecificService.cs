/*
 * Removes every cookie held by the Android WebView cookie manager, swallowing any exception so
 * callers never see a failure.
 */
using GarreZo.Services;

namespace GarreZo.Platforms.Android.Handlers
{
    public class DeviceSpecificService : IDeviceSpecificService
    {
        public void ClearCookies()
        {
            try
            {
                global::Android.Webkit.CookieManager.Instance.RemoveAllCookies(null);
            }
            catch (Exception)
            {
            }
        }
    }
}
