/*
 * Provides the app's HTTP plumbing and a static service locator. HTTP sends blocking GETs through
 * one client whose default headers change on each call. RestClient works in two steps:
 * CreateRequest builds a message with language, bearer, Accept and body, then ExecuteAsync sends
 * it on a client with a 30-second timeout. ExecuteAsync returns a typed result, the raw text and
 * the status code. ServiceHelper keeps the one IServiceProvider handed to it at startup, so
 * Initialize must run before any GetService call.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Dispatching;
using static Microsoft.Maui.ApplicationModel.Permissions;
using GarreZo.Models.SQLite;
using GarreZo.Models;
using Microsoft.Maui.Controls;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;


namespace GarreZo.Common
{
    /// <summary>
    /// Uses one shared HttpClient, so the Authorization default set here carries over to every later
    /// call; Accept-Language is replaced on each call.
    /// </summary>
    public class  HTTP
    {
        readonly HttpClient client = new HttpClient();

        public HttpResponseMessage GET(string URL, UserLogin user)
        {
            if (user != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", user?.access_token);

            // Removing first leaves exactly one Accept-Language value; Add alone would append to
            // the value left by the previous call.
            client.DefaultRequestHeaders.Remove("Accept-Language");
            client.DefaultRequestHeaders.Add("Accept-Language", Utils.LanguageCode);

            HttpResponseMessage response;
            Uri Http_URL = new Uri(URL);

            // Blocks the calling thread until the whole response has been read. A non-success
            // status is returned, not thrown.
            response = client.GetAsync(Http_URL).Result;

            return response;
        }

    }



    public class RestClient : IRestClient, IDisposable
    {
        private readonly HttpClient _httpClient;

        public RestClient()
        {
            var handler = new HttpClientHandler();

            // Disposing this client also disposes the handler it owns. Requests that run past the
            // 30-second timeout reach ExecuteAsync's callers as the generic Exception.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Creates an HttpRequestMessage with the provided method, endpoint, and optional content.
        /// </summary>
        public HttpRequestMessage CreateRequest(
       HttpMethod method,
       string endpoint,
       UserLogin user = null,
       HttpContent httpContent = null,
       Dictionary<string, string> additionalHeaders = null,
       string authorization = null,
       string accept = "application/json",
       string content = null,
       bool isFormData = false)
        {
            if (string.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentNullException(nameof(endpoint), "Endpoint cannot be null or empty.");
            }

            var request = new HttpRequestMessage(method, endpoint);

            // Add Accept-Language header
            request.Headers.TryAddWithoutValidation("Accept-Language", Utils.LanguageCode);

            // Add Authorization header if token is provided
            if (!string.IsNullOrEmpty(user?.access_token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", user.access_token);
            }
            // Runs after the user token check, so an explicit authorization string wins when both
            // are given.
            if (!string.IsNullOrEmpty(authorization))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorization);
            }

            // Add Accept header
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));

            // Attach content if provided
            if (httpContent != null)
            {
                // A supplied HttpContent takes priority, and content and isFormData are then
                // ignored.
                request.Content = httpContent;
            }
            else if (!string.IsNullOrEmpty(content))
            {
                if (isFormData)
                {
                    // Form mode reads content as a flat JSON object of strings. For example
                    // {"a":"1","b":"2"} becomes the body a=1&b=2, sent as
                    // application/x-www-form-urlencoded.
                    var formContent = new FormUrlEncodedContent(ParseFormData(content));
                    request.Content = formContent;
                }
                else
                {
                    request.Content = new StringContent(content, Encoding.UTF8, "application/json");
                }
            }

            // Add custom headers, if provided
            if (additionalHeaders != null)
            {
                foreach (var header in additionalHeaders)
                {
                    // Added last and without validation. For a name already set above, such as
                    // Accept-Language, this adds a second value rather than replacing it. Content
                    // headers such as Content-Type make TryAdd return false and are not added.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return request;
        }

        /// <summary>
        /// Executes the given HttpRequestMessage and returns the response content as a string.
        /// </summary>
        public async Task<(T result, string content, HttpStatusCode? statusCode)> ExecuteAsync<T>(HttpRequestMessage request)
        {
            try
            {
                // Thrown inside the try, so the caller receives it wrapped by the generic
                // Exception handler below.
                if (request.RequestUri == null)
                {
                    throw new ArgumentNullException(nameof(request), "Endpoint cannot be null or empty in your request.");
                }

                HttpResponseMessage response = await _httpClient.SendAsync(request);

                string content = await response.Content.ReadAsStringAsync();

                // If the API returns null bytes, strip them using `Replace`
                content = content?.Replace("\0", string.Empty);

                // Callers get default(T) for error statuses, empty or whitespace bodies, non-JSON
                // bodies and JSON that fails to parse. They must check statusCode and content to
                // tell these cases apart.
                T result = default(T);

                // Error statuses are only logged. The body and status still go back to the caller.
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            // For T string the raw body is returned even when it is JSON.
                            if (typeof(T) == typeof(string))
                            {
                                result = (T)(object)content;
                            }
                            else if (content.TrimStart().StartsWith("{") || content.TrimStart().StartsWith("["))
                            {
                                // DefaultNamingStrategy leaves member names as declared, with no
                                // camel-case conversion.
                                var settings = new JsonSerializerSettings
                                {
                                    ContractResolver = new DefaultContractResolver
                                    {
                                        NamingStrategy = new DefaultNamingStrategy()
                                    }
                                };

                                // A body of JSON null yields default.
                                result = JsonConvert.DeserializeObject<T>(content, settings) ?? default;
                            }
                            else
                            {
                                Console.WriteLine("Non-JSON response, skipping deserialization.");
                            }
                        }
                    }
                    catch (JsonException jsonEx)
                    {
                        Console.WriteLine($"JSON parse error: {jsonEx.Message}");
                    }
                }
                else
                {
                    Console.WriteLine($"HTTP error {response.StatusCode}: {content}");
                }

                return (result, content, response.StatusCode);

            }
            catch (HttpRequestException httpEx)
            {
                throw new HttpRequestException($"Error during {request.Method} request to {request.RequestUri}: {httpEx.Message}");
            }
            catch (Exception ex)
            {
                // Catches everything else, including the TaskCanceledException from a timeout.
                // Only the original message text is carried into the new exception.
                throw new Exception($"Unexpected error during {request.Method} request to {request.RequestUri}: {ex.Message}");
            }
        }
        private Dictionary<string, string> ParseFormData(string content)
        {
            // JSON null yields an empty form. Text that is not a JSON object throws out of
            // CreateRequest, which does not catch it.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(content)
                   ?? new Dictionary<string, string>();
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}



namespace GarreZo.Common
{
    using System;
    using Microsoft.Extensions.DependencyInjection;

    public class ServiceHelper
    {
        /// <summary>
        /// Static, so there is one provider per process, and a second Initialize call replaces it.
        /// </summary>
        private static IServiceProvider _services;

        /// <summary>
        /// Call this from MauiProgram.cs after CreateMauiApp
        /// </summary>
        public static void Initialize(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// Get a registered singleton service
        /// </summary>
        public static T GetService<T>()
        {
            if (_services == null)
                throw new InvalidOperationException(
                    "ServiceHelper is not initialized. Call ServiceHelper.Initialize() in MauiProgram.cs.");

            var service = _services.GetService<T>();
            // A missing registration throws instead of returning null, so callers need no null
            // check.
            if (service == null)
                throw new InvalidOperationException(
                    $"Service of type {typeof(T)} is not registered in the DI container.");

            return service;
        }
    }
}
