/*
 * Tests the JSON key store against a fresh temporary file that each TestHost creates. Saving
 * replaces entries by exact software name and moves the replaced one to the end. Initialisation
 * writes only into an empty store. Loading also accepts a file holding one object instead of a
 * list.
 */
using Galsanor.License.Abstractions;
using Galsanor.License.Models;

namespace Galsanor.License.Tests;

public class JsonLicenseKeyStoreTests
{
    [Fact]
    public async Task SaveAsync_ReplacesTheSameSoftwaresEntry()
    {
        using TestHost host = new();
        ILicenseKeyStore store = host.Get<ILicenseKeyStore>();

        await store.SaveAsync(new() { SoftwareName = "Gestionale", LicenseKey = "prima" });
        await store.SaveAsync(new() { SoftwareName = "Magazzino", LicenseKey = "altra" });
        await store.SaveAsync(new() { SoftwareName = "Gestionale", LicenseKey = "seconda" });

        Assert.Equal("seconda", (await store.LoadAsync("Gestionale"))!.LicenseKey);
        // Lookup by software name is case-sensitive, and an unknown name gives null, not an
        // exception.
        Assert.Null(await store.LoadAsync("gestionale"));
        Assert.Equal(new[] { "Magazzino", "Gestionale" }, (await store.LoadAllAsync()).Select(k => k.SoftwareName));
    }

    [Fact]
    public async Task InitializeAsync_WritesOnlyAnEmptyStore()
    {
        using TestHost host = new();
        ILicenseKeyStore store = host.Get<ILicenseKeyStore>();

        Assert.True(await store.InitializeAsync(new[] { new StoredLicenseKeys { SoftwareName = "Gestionale" } }));
        // InitializeAsync returns true only when it wrote. Once the store holds an entry it
        // returns false and writes nothing, so "Magazzino" is never stored.
        Assert.False(await store.InitializeAsync(new[] { new StoredLicenseKeys { SoftwareName = "Magazzino" } }));

        Assert.Equal("Gestionale", Assert.Single(await store.LoadAllAsync()).SoftwareName);
    }

    [Fact]
    public async Task LoadAllAsync_ReadsAFileWithOneObject()
    {
        using TestHost host = new();
        // The file holds a bare JSON object rather than an array, yet LoadAllAsync still yields
        // exactly one entry.
        await File.WriteAllTextAsync(host.StorePath, """{ "SoftwareName": "Gestionale", "LicenseKey": "chiave" }""");

        StoredLicenseKeys stored = Assert.Single(await host.Get<ILicenseKeyStore>().LoadAllAsync());

        Assert.Equal("chiave", stored.LicenseKey);
    }
}
