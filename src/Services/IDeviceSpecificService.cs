/*
 * Declares the platform service that clears the device's cookies; it is registered only on Android
 * builds.
 */
namespace GarreZo.Services
{
    public interface IDeviceSpecificService
    {
        void ClearCookies();
    }
}
