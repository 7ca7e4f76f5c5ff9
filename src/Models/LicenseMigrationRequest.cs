/*
 * Input for LicenseService.MigrateLicense, which sends OldLicenseKey and NewLicenseKey as device
 * IDs, Company as ServerName and User as SalesPerson.
 */
namespace Galsanor.License.Models;

public class LicenseMigrationRequest
{
  public string OldLicenseKey { get; set; } = string.Empty;

  public string NewLicenseKey { get; set; } = string.Empty;

  public string Customer { get; set; } = string.Empty;

  public string Company { get; set; } = string.Empty;

  public string User { get; set; } = string.Empty;

  public string SoftwareVersion { get; set; } = string.Empty;

  public string SoftwareName { get; set; } = string.Empty;
}
