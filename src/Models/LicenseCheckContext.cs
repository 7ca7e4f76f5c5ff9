namespace Galsanor.License.Models;

/// <summary>
/// Runtime identity used by <see cref="ILicenseManager.EnsureLicenseAsync"/>, resolved by the
/// host application (customer name, machine, user...).
/// </summary>
public sealed class LicenseCheckContext
{
  /// <summary>
  /// Copied into the validation request; the server receives Company as ServerName and User as
  /// SalesPerson.
  /// </summary>
  public string Customer { get; set; } = string.Empty;

  public string Company { get; set; } = string.Empty;

  public string User { get; set; } = string.Empty;

  /// <summary>License namespace of the software being checked.</summary>
  public string SoftwareName { get; set; } = string.Empty;

  public string SoftwareVersion { get; set; } = string.Empty;
}
