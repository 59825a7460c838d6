/*
 * Registers a device's push-notification token with the backend by posting JSON to a
 * company-scoped endpoint through the injected REST client, and reports success only for HTTP 200.
 */
using GarreZo.Common;
using GarreZo.Models.SQLite;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;


namespace GarreZo.Services
{
    public class ApiService : IApiService
    {
        private readonly IRestClient _restClient;

        public ApiService(IRestClient restClient)
        {
            _restClient = restClient;
        }

        public async Task<(bool Success, string Message, System.Net.HttpStatusCode? StatusCode)> FCMDeviceRegistrationAsync(string token, UserLogin user)
        {
            // TrimEnd stops a trailing slash on the base URL from producing a double slash; a null
            // user leaves the company segment empty.
            var endpoint = $"{App.API_URL.TrimEnd('/')}/{App.API_COM}/{user?.CompanyCode}/device/fcmdevice";

            var payload = new JObject
            {
                ["deviceName"] = App.DEVICE_PLATFORM,
                ["fcmToken"] = token
            };

            var request = _restClient.CreateRequest(HttpMethod.Post, endpoint, user, null, null, null, "application/json", payload.ToString(), false);

            var (response, resultMessages, statusCode) = await _restClient.ExecuteAsync<string>(request);

            // Any other status, including 201 or 204, counts as failure; the messages and status
            // code are still returned for the caller to inspect.
            return (statusCode == System.Net.HttpStatusCode.OK, resultMessages, statusCode);
        }
    }
}
