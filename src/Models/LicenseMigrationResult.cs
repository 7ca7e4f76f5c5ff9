/*
 * Outcome of MigrateLicense: Success is false when the server reply fails or has no content,
 * otherwise both fields come from the reply.
 */
namespace Galsanor.License.Models;

public class LicenseMigrationResult
{
  public bool Success { get; set; }

  public string Message { get; set; } = string.Empty;

  public string LicenseKey { get; set; } = string.Empty;
}
