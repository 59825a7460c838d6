/*
 * Builds HTTP requests and sends them, returning the deserialized body, the raw response content
 * and the status code. LoginViewModel posts its sign-in form through it.
 */
using System.Net;
using GarreZo.Models.SQLite;

namespace GarreZo.Common
{
    public interface IRestClient
    {
        HttpRequestMessage CreateRequest(HttpMethod method, string endpoint, UserLogin user = null, HttpContent httpContent = null, Dictionary<string, string> additionalHeaders = null, string authorization = null, string accept = "application/json", string content = null, bool isFormData = false);

        Task<(T result, string content, HttpStatusCode? statusCode)> ExecuteAsync<T>(HttpRequestMessage request);
    }
}
