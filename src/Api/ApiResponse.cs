/*
 * Wraps an HttpResponseMessage together with either the deserialized JSON body or the raw error
 * text. The status code and success flag are read live from the wrapped response, not copied.
 */
using System.Net;
using System.Net.Http.Json;

namespace Galsanor.License.Api;

internal class ApiResponse<T> : IApiResponse<T>
{
    private readonly HttpResponseMessage _response;

    public ApiResponse(HttpResponseMessage response, T? content, string? error = null)
    {
        _response = response;
        Content = content;
        Error = error;
    }

    public HttpStatusCode StatusCode => _response.StatusCode;

    public bool IsSuccessStatusCode => _response.IsSuccessStatusCode;

    public T? Content { get; private set; }

    public string? Error { get; private set; }

    /// <summary>
    /// On a non-success status the body is read as a string into Error and Content stays default.
    /// On success the body is deserialized from JSON and Error stays null; Content can still be
    /// null if the body is the JSON literal null.
    /// </summary>
    internal static async Task<IApiResponse<T>> Create(HttpResponseMessage httpResponse)
    {
        if (!httpResponse.IsSuccessStatusCode)
        {
            string errorContent = await httpResponse.Content.ReadAsStringAsync();

            return new ApiResponse<T>(httpResponse,
                                      default,
                                      errorContent);
        }

        return new ApiResponse<T>(httpResponse,
                                  await httpResponse.Content.ReadFromJsonAsync<T>());
    }
}

internal class ApiResponse : IApiResponse
{
    private readonly HttpResponseMessage _response;

    public ApiResponse(HttpResponseMessage response, string? error = null)
    {
        _response = response;
        Error = error;
    }

    public HttpStatusCode StatusCode => _response.StatusCode;

    public bool IsSuccessStatusCode => _response.IsSuccessStatusCode;

    public string? Error { get; private set; }

    /// <summary>
    /// This untyped variant never reads a success body; it keeps only the error text.
    /// </summary>
    internal static async Task<IApiResponse> Create(HttpResponseMessage httpResponse)
    {
        if (!httpResponse.IsSuccessStatusCode)
        {
            string errorContent = await httpResponse.Content.ReadAsStringAsync();

            return new ApiResponse(httpResponse, errorContent);
        }

        return new ApiResponse(httpResponse, null);
    }
}
