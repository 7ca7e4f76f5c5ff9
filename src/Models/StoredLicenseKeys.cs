namespace Galsanor.License.Models;

/// <summary>
/// Persisted tuple of the three license keys (license + last check + last activation) associated to
/// a given software name.
/// </summary>
public class StoredLicenseKeys
{
  /// <summary>Logical license namespace of the software.</summary>
  public string SoftwareName { get; set; } = string.Empty;

  public string LicenseKey { get; set; } = string.Empty;
  public string ActivationKey { get; set; } = string.Empty;
  /// <summary>
  /// Read with the license key layout; its embedded date starts the four-day offline grace window.
  /// </summary>
  public string CheckKey { get; set; } = string.Empty;
}
