/*
 * Outcome of a license check, holding the status plus the check and activation keys that
 * LicenseManager saves back to the store.
 */
using Galsanor.License.Enums;

namespace Galsanor.License.Models;

public class LicenseValidationResult
{
  public LicenseValidationResult(LicenseStatus status, string checkKey = "", string activationKey = "")
  {
    Status = status;
    CheckKey = checkKey;
    ActivationKey = activationKey;
  }

  public LicenseStatus Status { get; set; }
  /// <summary>
  /// Computed from Status on every read, so changing Status later also changes IsEnabled.
  /// </summary>
  public bool IsEnabled => LicenseStatusHelper.IsEnabled(Status);
  public string CheckKey { get; set; } = string.Empty;
  public string ActivationKey { get; set; } = string.Empty;
}
