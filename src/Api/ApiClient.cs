/*
 * Posts license check and migration requests as JSON to the license server through an injected
 * HttpClient. Each HTTP reply is wrapped in an IApiResponse, so callers read the status and error
 * text instead of handling raw HTTP messages.
 */
using System.Net.Http.Json;
using Galsanor.License.Api.Requests;
using Galsanor.License.Api.Responses;

namespace Galsanor.License.Api;

internal class ApiException : Exception
{
    public string Content { get; private set; } = null!;

    public ApiException()
    {
    }
}

internal class LicenseServerClient
{
    private readonly HttpClient _httpClient;

    public LicenseServerClient(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<IApiResponse<CheckLicenseResponse>> CheckLicense(
        CheckLicenseRequest request)
    {
        // The relative path resolves against the client's BaseAddress. A network failure still
        // throws here; only completed HTTP replies become response objects.
        HttpResponseMessage httpResponse = await _httpClient.PostAsJsonAsync("api/Licenses/CheckLicense", request);

        return await ApiResponse<CheckLicenseResponse>.Create(httpResponse);
    }

    public async Task<IApiResponse<MigrateLicenseResponse>> MigrateLicense(
        MigrateLicenseRequest request)
    {
        HttpResponseMessage httpResponse = await _httpClient.PostAsJsonAsync("api/Licenses/MigrateLicense", request);

        return await ApiResponse<MigrateLicenseResponse>.Create(httpResponse);
    }
}

internal interface IApiResponse<T> : IApiResponse
{
    T? Content { get; }
}

internal interface IApiResponse
{
    System.Net.HttpStatusCode StatusCode { get; }

    bool IsSuccessStatusCode { get; }

    string? Error { get; }
}
