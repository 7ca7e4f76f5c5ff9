/*
 * Tests ILicenseManager, which sits between the key store and the licence service. It creates and
 * keeps one key per software name. It checks the key with the server, stores the keys that come
 * back, and turns the activation key into a status, reason and CAL count. It lists stored licences
 * and fills an empty store from a legacy provider. TestHost supplies either a scripted answer or,
 * with none, a closed loopback port.
 */
using Galsanor.License.Abstractions;
using Galsanor.License.Enums;
using Galsanor.License.Models;
using Galsanor.License.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Galsanor.License.Tests;

public class LicenseManagerTests
{
    [Fact]
    public async Task GetOrCreateLicenseKeyAsync_CreatesTheKeyOnceAndStoresIt()
    {
        using TestHost host = new();
        ILicenseManager manager = host.Get<ILicenseManager>();

        string key = await manager.GetOrCreateLicenseKeyAsync("Gestionale");

        Assert.Equal(64, key.Length);
        // The second call returns the stored key instead of creating a new one.
        Assert.Equal(key, await manager.GetOrCreateLicenseKeyAsync("Gestionale"));
        Assert.Equal(key, (await host.Get<ILicenseKeyStore>().LoadAsync("Gestionale"))!.LicenseKey);
    }

    [Fact]
    public async Task EnsureLicenseAsync_StoresTheServersKeysAndExplainsTheStatus()
    {
        string activationKey = string.Empty;
        using TestHost host = new(() => TestHost.Json(new { success = false, activationKey, checkKey = "controllo" }));
        ILicenseManager manager = host.Get<ILicenseManager>();
        string key = await manager.GetOrCreateLicenseKeyAsync("Gestionale");
        // The reply is the device key's first 60 characters, then code "00L3", then CalBlock. The
        // code at positions 60–63 gives InvalidLicense, and CalBlock's digits at 68 and 75 give 48
        // CALs.
        activationKey = key[..60] + "00L3" + TestHost.CalBlock;

        LicenseCheckResult result = await manager.EnsureLicenseAsync(new() { SoftwareName = "Gestionale" });

        Assert.Equal(LicenseStatus.InvalidLicense, result.Status);
        Assert.False(result.IsEnabled);
        Assert.Equal(48, result.CalCount);
        Assert.Equal("La licenza non è valida per questa macchina.", result.Reason);
        // The server did answer, so Error stays null even though the licence is refused.
        Assert.Null(result.Error);
        StoredLicenseKeys stored = (await host.Get<ILicenseKeyStore>().LoadAsync("Gestionale"))!;
        // The check key and activation key from the reply are stored next to the device key, even
        // though the reply said success = false.
        Assert.Equal((key, "controllo", activationKey), (stored.LicenseKey, stored.CheckKey, stored.ActivationKey));
    }

    [Fact]
    public async Task EnsureLicenseAsync_WithNoServer_IsInvalidAndReportsTheError()
    {
        using TestHost host = new();

        // No key exists for "Gestionale" beforehand, so EnsureLicenseAsync creates one. With no
        // answer given, TestHost points at a closed port, so the request fails.
        LicenseCheckResult result = await host.Get<ILicenseManager>().EnsureLicenseAsync(new() { SoftwareName = "Gestionale" });

        Assert.Equal(LicenseStatus.InvalidLicense, result.Status);
        Assert.IsType<HttpRequestException>(result.Error);
        // The key created before the failed request is still stored, and it matches the one in the
        // result.
        Assert.Equal(result.LicenseKey, (await host.Get<ILicenseKeyStore>().LoadAsync("Gestionale"))!.LicenseKey);
    }

    [Fact]
    public async Task GetLicensesAsync_ListsTheStoredLicencesWithTheirStatus()
    {
        using TestHost host = new();
        // Code "00L2" after 60 characters reads as ExpiredLicense.
        await host.Get<ILicenseKeyStore>().SaveAsync(new() { SoftwareName = "Gestionale", ActivationKey = new string('0', 60) + "00L2" });
        // An entry with no activation key is listed as InvalidLicense.
        await host.Get<ILicenseKeyStore>().SaveAsync(new() { SoftwareName = "Magazzino" });
        ILicenseManager manager = host.Get<ILicenseManager>();

        IReadOnlyList<LicenseState> licenses = await manager.GetLicensesAsync();

        // The list follows the store's order, one status per stored entry.
        Assert.Equal(new[] { LicenseStatus.ExpiredLicense, LicenseStatus.InvalidLicense }, licenses.Select(l => l.Status));
        Assert.Equal(LicenseStatus.ExpiredLicense, (await manager.GetLicenseAsync("Gestionale"))!.Status);
        // A software name that is not stored gives null.
        Assert.Null(await manager.GetLicenseAsync("Contabilità"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LegacyLicences_FillOnlyAnEmptyStore(bool storeEmpty)
    {
        StoredLicenseKeys legacy = new() { SoftwareName = "Vecchio", LicenseKey = "legacy" };
        using TestHost host = new(register: services => services.AddSingleton<ILegacyLicenseProvider>(
            new DelegatingLegacyLicenseProvider(_ => Task.FromResult<IReadOnlyList<StoredLicenseKeys>>(new[] { legacy }))));
        if (!storeEmpty)
        {
            await host.Get<ILicenseKeyStore>().SaveAsync(new() { SoftwareName = "Gestionale" });
        }

        IReadOnlyList<LicenseState> licenses = await host.Get<ILicenseManager>().GetLicensesAsync();

        // Legacy entries appear only when the store is empty. Once "Gestionale" is saved,
        // "Vecchio" is left out.
        Assert.Equal(storeEmpty ? new[] { "Vecchio" } : new[] { "Gestionale" }, licenses.Select(l => l.SoftwareName));
    }
}
