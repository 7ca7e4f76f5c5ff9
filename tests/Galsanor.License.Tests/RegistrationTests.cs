/*
 * Tests AddGalsanorLicense. A missing BaseAddress throws at registration time. The key store and
 * manager exist only with a key-store file, while the service is always registered. The ApiKey
 * header is sent only for a non-blank key, and ConfigureHttpClient runs after the base address is
 * set, so it can replace it.
 */
using Galsanor.License.Abstractions;
using Galsanor.License.DependencyInjection;
using Galsanor.License.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Galsanor.License.Tests;

public class RegistrationTests
{
    [Fact]
    public void AddGalsanorLicense_WithoutBaseAddress_Throws()
    {
        ServiceCollection services = new();

        // The exception comes from AddGalsanorLicense itself, before any provider is built.
        Assert.Throws<InvalidOperationException>(() => services.AddGalsanorLicense(o => o.KeyStoreFilePath = "licenze.json"));
    }

    [Fact]
    public void AddGalsanorLicense_RegistersTheStoreAndManagerOnlyWithAKeyStoreFile()
    {
        using TestHost withFile = new();
        using TestHost withoutFile = new(configure: o => o.KeyStoreFilePath = null);

        Assert.NotNull(withFile.Get<ILicenseManager>());
        Assert.NotNull(withoutFile.Get<ILicenseService>());
        Assert.Null(withoutFile.Find<ILicenseKeyStore>());
        Assert.Null(withoutFile.Find<ILicenseManager>());
    }

    [Theory]
    [InlineData("segreto", true)]
    [InlineData("  ", false)]
    public async Task AddGalsanorLicense_SendsTheApiKeyOnlyWhenNotBlank_ThenAppliesConfigureHttpClient(string apiKey, bool sent)
    {
        using TestHost host = new(() => TestHost.Json(new { success = false }), o =>
        {
            o.ApiKey = apiKey;
            o.ConfigureHttpClient = client => client.BaseAddress = new Uri("http://altro.test/");
        });

        // MigrateLicense is used only to produce a single request to inspect.
        await host.Get<ILicenseService>().MigrateLicense(new LicenseMigrationRequest());

        HttpRequestMessage request = Assert.Single(host.Requests).Request;
        // The header is named "ApiKey" and carries exactly the configured value.
        Assert.Equal(sent, request.Headers.TryGetValues("ApiKey", out IEnumerable<string>? values) && values.Single() == apiKey);
        Assert.Equal("http://altro.test/api/Licenses/MigrateLicense", request.RequestUri!.ToString());
    }
}
