/*
 * Connects the key store to the license service. Every public method first runs
 * EnsureStoreInitializedAsync, which seeds an empty store from the legacy provider once per
 * instance. EnsureLicenseAsync loads the stored keys, creates a license key when none exists, has
 * the service validate it, saves the returned check and activation keys, and builds a result with
 * the CAL count and an Italian reason. GetLicensesAsync and GetLicenseAsync derive status only
 * from the stored activation keys and never contact the service.
 */
using Galsanor.License.Abstractions;
using Galsanor.License.Enums;
using Galsanor.License.Models;

namespace Galsanor.License.Services;

/// <summary>
/// Default <see cref="ILicenseManager"/> implementation: persists license keys through an
/// <see cref="ILicenseKeyStore"/> and validates them via the injected <see cref="ILicenseService"/>.
/// On first use an empty store is filled from the optional <see cref="ILegacyLicenseProvider"/>.
/// </summary>
public sealed class LicenseManager : ILicenseManager
{
  private readonly ILicenseService _service;
  private readonly ILicenseKeyStore _keyStore;
  private readonly ILegacyLicenseProvider? _legacyProvider;
  private readonly SemaphoreSlim _initLock = new(1, 1);
  /// <summary>
  /// Set only after a seeding pass finishes. It is checked again inside _initLock so that
  /// concurrent first callers seed only once. If seeding throws, it stays false and the next call
  /// retries.
  /// </summary>
  private bool _initializationChecked;

  public LicenseManager(ILicenseService service, ILicenseKeyStore keyStore)
    : this(service, keyStore, null)
  {
  }

  public LicenseManager(
      ILicenseService service,
      ILicenseKeyStore keyStore,
      ILegacyLicenseProvider? legacyProvider)
  {
    _service = service ?? throw new ArgumentNullException(nameof(service));
    _keyStore = keyStore ?? throw new ArgumentNullException(nameof(keyStore));
    _legacyProvider = legacyProvider;
  }

  /// <inheritdoc />
  public async Task<string> GetOrCreateLicenseKeyAsync(
      string softwareName,
      CancellationToken cancellationToken = default)
  {
    await EnsureStoreInitializedAsync(cancellationToken);

    StoredLicenseKeys? stored = await _keyStore.LoadAsync(softwareName, cancellationToken);
    // A blank or whitespace key counts as missing, so a fresh key is generated and saved.
    if (stored is not null && !string.IsNullOrWhiteSpace(stored.LicenseKey))
    {
      return stored.LicenseKey;
    }

    string newLicenseKey = _service.CreateLicenseKey();
    // The earlier check and activation keys are carried over, so only the license key changes.
    await _keyStore.SaveAsync(new StoredLicenseKeys
    {
      SoftwareName = softwareName,
      LicenseKey = newLicenseKey,
      CheckKey = stored?.CheckKey ?? string.Empty,
      ActivationKey = stored?.ActivationKey ?? string.Empty,
    }, cancellationToken);
    return newLicenseKey;
  }

  /// <inheritdoc />
  public async Task<LicenseCheckResult> EnsureLicenseAsync(
      LicenseCheckContext context,
      CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(context);
    await EnsureStoreInitializedAsync(cancellationToken);

    StoredLicenseKeys? stored = await _keyStore.LoadAsync(context.SoftwareName, cancellationToken);
    string licenseKey = stored?.LicenseKey ?? string.Empty;
    // The generated key is not saved here. The save after CheckLicense stores it, whatever the
    // outcome of the check.
    if (string.IsNullOrWhiteSpace(licenseKey))
    {
      licenseKey = _service.CreateLicenseKey();
    }

    LicenseValidationRequest request = new()
    {
      Customer = context.Customer,
      Company = context.Company,
      User = context.User,
      SoftwareName = context.SoftwareName,
      SoftwareVersion = context.SoftwareVersion,
      LicenseKey = licenseKey,
      CheckKey = stored?.CheckKey ?? string.Empty,
      LastActivationKey = stored?.ActivationKey ?? string.Empty,
    };

    // When the service rejects the key locally, the result has empty check and activation keys,
    // and the save below writes those empty values over the stored ones.
    LicenseValidationResult result = await _service.CheckLicense(request);

    await _keyStore.SaveAsync(new StoredLicenseKeys
    {
      SoftwareName = context.SoftwareName,
      LicenseKey = licenseKey,
      CheckKey = result.CheckKey,
      ActivationKey = result.ActivationKey,
    }, cancellationToken);

    // CalCount comes from the activation key's characters at offsets 68 and 75; for example '1'
    // and '5' give 15. Error is the service's LastException, which CheckLicenseAsync sets when the
    // server call throws.
    return new LicenseCheckResult
    {
      SoftwareName = context.SoftwareName,
      Status = result.Status,
      IsEnabled = result.IsEnabled,
      LicenseKey = licenseKey,
      CalCount = GetCalCount(result.ActivationKey),
      Reason = DescribeStatus(result.Status),
      Error = _service.LastException,
    };
  }

  /// <inheritdoc />
  public async Task<IReadOnlyList<LicenseState>> GetLicensesAsync(CancellationToken cancellationToken = default)
  {
    await EnsureStoreInitializedAsync(cancellationToken);
    IReadOnlyList<StoredLicenseKeys> all = await _keyStore.LoadAllAsync(cancellationToken);
    // Status comes only from each stored activation key, so it reflects the last saved check, not
    // a live one.
    return all.Select(BuildState).ToList();
  }

  /// <inheritdoc />
  public async Task<LicenseState?> GetLicenseAsync(string softwareName, CancellationToken cancellationToken = default)
  {
    await EnsureStoreInitializedAsync(cancellationToken);
    StoredLicenseKeys? stored = await _keyStore.LoadAsync(softwareName, cancellationToken);
    // Unlike GetOrCreateLicenseKeyAsync, this never creates a key and returns null when the
    // software has no entry.
    return stored is null ? null : BuildState(stored);
  }

  private async Task EnsureStoreInitializedAsync(CancellationToken cancellationToken)
  {
    if (_initializationChecked)
    {
      return;
    }

    await _initLock.WaitAsync(cancellationToken);
    try
    {
      if (_initializationChecked)
      {
        return;
      }

      // Without a provider the store is not read at all; the flag is simply set.
      if (_legacyProvider is not null)
      {
        IReadOnlyList<StoredLicenseKeys> existing = await _keyStore.LoadAllAsync(cancellationToken);
        if (existing.Count == 0)
        {
          IReadOnlyList<StoredLicenseKeys> legacy = await _legacyProvider.LoadLegacyLicensesAsync(cancellationToken);
          if (legacy.Count > 0)
          {
            // InitializeAsync checks for emptiness again under the store's own lock, so entries
            // written after the count at 460 are not overwritten.
            await _keyStore.InitializeAsync(legacy, cancellationToken);
          }
        }
      }

      _initializationChecked = true;
    }
    finally
    {
      _initLock.Release();
    }
  }

  private LicenseState BuildState(StoredLicenseKeys stored)
  {
    LicenseStatus status = ResolveStatus(stored.ActivationKey);
    return new LicenseState
    {
      SoftwareName = stored.SoftwareName,
      Status = status,
      IsEnabled = LicenseStatusHelper.IsEnabled(status),
      CalCount = GetCalCount(stored.ActivationKey),
      LicenseKey = stored.LicenseKey,
      CheckKey = stored.CheckKey,
      ActivationKey = stored.ActivationKey,
    };
  }

  /// <summary>
  /// Any key shorter than 64 characters, including the empty one left after a rejected check, gives
  /// InvalidLicense without calling the helper. An exception from the helper is also mapped to
  /// InvalidLicense.
  /// </summary>
  private static LicenseStatus ResolveStatus(string activationKey)
  {
    if (activationKey.Length < 64)
    {
      return LicenseStatus.InvalidLicense;
    }
    try
    {
      return LicenseStatusHelper.FromActivationKey(activationKey);
    }
    catch
    {
      return LicenseStatus.InvalidLicense;
    }
  }

  /// <summary>
  /// The service returns 0 for keys shorter than 76 characters. A parse failure on non-digit
  /// characters is caught here and also becomes 0.
  /// </summary>
  private int GetCalCount(string activationKey)
  {
    try
    {
      return _service.GetCALsFromActivationKey(activationKey);
    }
    catch
    {
      return 0;
    }
  }

  /// <summary>
  /// Any status value not listed falls through to the generic unknown-status message.
  /// </summary>
  private static string DescribeStatus(LicenseStatus status) => status switch
  {
    LicenseStatus.ValidLicense => "Licenza valida.",
    LicenseStatus.DemoLicense => "Licenza in modalità demo.",
    LicenseStatus.ExpiredDemo => "Il periodo di prova è scaduto.",
    LicenseStatus.ExpiredLicense => "La licenza è scaduta.",
    LicenseStatus.InvalidLicense => "La licenza non è valida per questa macchina.",
    _ => "Stato della licenza sconosciuto.",
  };
}
