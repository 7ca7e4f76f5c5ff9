using Galsanor.License.Enums;

namespace Galsanor.License.Models;

/// <summary>
/// Flattened view of a single <see cref="StoredLicenseKeys"/> entry, usable by the UI layer without extra
/// lookups (status, CALs and key strings bundled together).
/// </summary>
public sealed class LicenseState
{
  /// <summary>License namespace of the software.</summary>
  public string SoftwareName { get; init; } = string.Empty;

  /// <summary>
  /// Derived from the stored activation key alone, without the server; keys under 64 characters
  /// give InvalidLicense.
  /// </summary>
  public LicenseStatus Status { get; init; }
  public bool IsEnabled { get; init; }
  public int CalCount { get; init; }
  public string LicenseKey { get; init; } = string.Empty;
  public string CheckKey { get; init; } = string.Empty;
  public string ActivationKey { get; init; } = string.Empty;
}
