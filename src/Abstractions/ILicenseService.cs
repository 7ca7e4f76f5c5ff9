using Galsanor.License.Models;

namespace Galsanor.License.Abstractions;

/// <summary>
/// Interfaccia principale per interagire con il server licenze Galsanor.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// The most recent exception caught by the service, or null.
    /// </summary>
    Exception? LastException { get; }
    Task<LicenseValidationResult> CheckLicense(LicenseValidationRequest request);
    string CreateLicenseKey();
    Task<LicenseMigrationResult> MigrateLicense(LicenseMigrationRequest request);
    /// <summary>
    /// Reads the CAL count encoded in the activation key.
    /// </summary>
    int GetCALsFromActivationKey(string activationKey);
}
