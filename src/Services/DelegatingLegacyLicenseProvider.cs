using Galsanor.License.Abstractions;
using Galsanor.License.Models;

namespace Galsanor.License.Services;

/// <summary>
/// Adapter che espone un ILegacyLicenseProvider tramite un delegate asincrono. Utile per integrazioni
/// dove il recupero legacy dipende da una fonte esterna raggiungibile tramite una callback.
/// </summary>
public sealed class DelegatingLegacyLicenseProvider : ILegacyLicenseProvider
{
  private readonly Func<CancellationToken, Task<IReadOnlyList<StoredLicenseKeys>>> _loader;

  public DelegatingLegacyLicenseProvider(
      Func<CancellationToken, Task<IReadOnlyList<StoredLicenseKeys>>> loader)
  {
    _loader = loader ?? throw new ArgumentNullException(nameof(loader));
  }

  /// <summary>
  /// The loader runs on every call and nothing is cached. LicenseManager calls it only while its
  /// store is empty.
  /// </summary>
  public Task<IReadOnlyList<StoredLicenseKeys>> LoadLegacyLicensesAsync(CancellationToken cancellationToken = default)
    => _loader(cancellationToken);
}
