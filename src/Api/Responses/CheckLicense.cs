/*
 * JSON bodies returned by the two license endpoints; a string missing from the JSON keeps its
 * empty default.
 */
namespace Galsanor.License.Api.Responses;

internal class CheckLicenseResponse
{
    public bool Success { get; set; }
    public string ActivationKey { get; set; } = string.Empty;
    public string CheckKey { get; set; } = string.Empty;
}

internal class MigrateLicenseResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
