/*
 * Request bodies serialized as JSON for the CheckLicense and MigrateLicense endpoints. Every
 * string property defaults to empty rather than null, so unset fields are sent as empty strings.
 */
namespace Galsanor.License.Api.Requests;

internal class CheckLicenseRequest
{
    public string Customer { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string ModifiedDeviceId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string SalesPerson { get; set; } = string.Empty;
    public string InstalledVersion { get; set; } = string.Empty;
    public string SoftwareName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

internal class MigrateLicenseRequest
{
    /// <summary>
    /// Migration carries both the previous and the new device identifier in place of the check
    /// request's DeviceId and ModifiedDeviceId.
    /// </summary>
    public string OldDeviceId { get; set; } = string.Empty;
    public string NewDeviceId { get; set; } = string.Empty;
    public string Customer { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string SalesPerson { get; set; } = string.Empty;
    public string InstalledVersion { get; set; } = string.Empty;
    public string SoftwareName { get; set; } = string.Empty;
}
