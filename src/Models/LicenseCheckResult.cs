using Galsanor.License.Enums;

namespace Galsanor.License.Models;

/// <summary>
/// Outcome of <see cref="ILicenseManager.EnsureLicenseAsync"/>: final status, whether the software is enabled,
/// how many CALs are available and the user-readable reason. Carries the license key used so callers can
/// display it without an extra lookup.
/// </summary>
public sealed class LicenseCheckResult
{
  public LicenseStatus Status { get; init; }
  public bool IsEnabled { get; init; }
  /// <summary>
  /// Zero when the activation key is shorter than 76 characters or its CAL digits cannot be parsed.
  /// </summary>
  public int CalCount { get; init; }
  public string SoftwareName { get; init; } = string.Empty;
  /// <summary>
  /// A key is created when none was stored, and it is saved together with the check result.
  /// </summary>
  public string LicenseKey { get; init; } = string.Empty;

  /// <summary>Localized (ITA) human-readable explanation of <see cref="Status"/>.</summary>
  public string Reason { get; init; } = string.Empty;

  /// <summary>Populated when the server check failed and the result was derived from the local key only.</summary>
  public Exception? Error { get; init; }
}
