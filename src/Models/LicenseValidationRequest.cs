/*
 * Input for LicenseService.CheckLicense: LicenseKey is sent as DeviceId, Company as ServerName and
 * User as SalesPerson, while CheckKey and LastActivationKey are used only when the server gives no
 * answer.
 */
namespace Galsanor.License.Models;

public class LicenseValidationRequest
{
  public string Customer { get; set; } = string.Empty;

  public string LicenseKey { get; set; } = string.Empty;

  public string CheckKey { get; set; } = string.Empty;

  public string LastActivationKey { get; set; } = string.Empty;

  public string Company { get; set; } = string.Empty;

  public string User { get; set; } = string.Empty;

  public string SoftwareVersion { get; set; } = string.Empty;

  public string SoftwareName { get; set; } = string.Empty;
}
