using Galsanor.License.Models;

namespace Galsanor.License.Abstractions;

/// <summary>
/// Coordina il recupero delle chiavi locali (anche dalla migrazione legacy) e le verifiche
/// sul server Galsanor.
/// </summary>
public interface ILicenseManager
{
    /// <summary>
    /// Returns the stored key for softwareName, creating one when none is stored.
    /// </summary>
    Task<string> GetOrCreateLicenseKeyAsync(string softwareName,
                                            CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the licence on the server for the given context and returns the outcome.
    /// </summary>
    Task<LicenseCheckResult> EnsureLicenseAsync(LicenseCheckContext context,
                                                CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LicenseState>> GetLicensesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when no licence is stored for softwareName.
    /// </summary>
    Task<LicenseState?> GetLicenseAsync(string softwareName,
                                        CancellationToken cancellationToken = default);
}
