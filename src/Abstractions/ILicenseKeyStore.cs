using Galsanor.License.Models;

namespace Galsanor.License.Abstractions;

/// <summary>
/// Contratto per la persistenza delle chiavi di licenza (demo e definitive).
/// </summary>
public interface ILicenseKeyStore
{
    /// <summary>
    /// Persists the keys for one software entry.
    /// </summary>
    Task SaveAsync(StoredLicenseKeys storedKeys, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when nothing is stored for softwareName.
    /// </summary>
    Task<StoredLicenseKeys?> LoadAsync(string softwareName,
                                       CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredLicenseKeys>> LoadAllAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Seeds the store with the given licences. The bool reports whether initialisation took place.
    /// </summary>
    Task<bool> InitializeAsync(
        IReadOnlyList<StoredLicenseKeys> licenses,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Eventuale fornitore di chiavi legacy da migrare nel nuovo store.
/// </summary>
public interface ILegacyLicenseProvider
{
    /// <summary>
    /// Supplies existing keys to import into the store.
    /// </summary>
    Task<IReadOnlyList<StoredLicenseKeys>> LoadLegacyLicensesAsync(
        CancellationToken cancellationToken = default);
}
