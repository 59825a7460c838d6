/*
 * Registers a device token for a user and returns success, message and HTTP status.
 */
using GarreZo.Models.SQLite;

namespace GarreZo.Services
{
    public interface IApiService
    {
        Task<(bool Success, string Message, System.Net.HttpStatusCode? StatusCode)> FCMDeviceRegistrationAsync(string token, UserLogin user);
    }
}
