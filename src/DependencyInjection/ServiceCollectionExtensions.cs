/*
 * Registers the license services from options that are read once, at registration time. It adds a
 * typed HttpClient for the server and a scoped ILicenseService. A singleton JSON key store and a
 * scoped ILicenseManager are added only when a key store file path is given.
 */
using Galsanor.License.Abstractions;
using Galsanor.License.Api;
using Galsanor.License.Models;
using Galsanor.License.Persistence;
using Galsanor.License.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Galsanor.License.DependencyInjection;

/// <summary>
/// Settings read once when AddGalsanorLicense runs. BaseAddress is required; the other settings are
/// optional.
/// </summary>
public sealed class GalsanorLicenseOptions
{
    public Uri? BaseAddress { get; set; }
    public string? KeyStoreFilePath { get; set; }
    public string? ApiKey { get; set; }
    public Action<HttpClient>? ConfigureHttpClient { get; set; }
}

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddGalsanorLicense(this IServiceCollection services,
                                                      Action<GalsanorLicenseOptions> configureOptions)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configureOptions);

        GalsanorLicenseOptions options = new GalsanorLicenseOptions();
        configureOptions(options);

        // Fails during registration, rather than at the first request, when no server address is
        // set.
        if (options.BaseAddress is null)
        {
            throw new InvalidOperationException("BaseAddress deve essere impostato per poter contattare il server delle licenze.");
        }

        // The base address, the optional ApiKey header and the ConfigureHttpClient callback are
        // applied to every client instance that is created. The callback runs last, so it can
        // override the address or headers.
        services.AddHttpClient<LicenseServerClient>(client =>
        {
            client.BaseAddress = options.BaseAddress;
            if (!string.IsNullOrWhiteSpace(options.ApiKey))
                client.DefaultRequestHeaders.Add("ApiKey", options.ApiKey);
            options.ConfigureHttpClient?.Invoke(client);
        });

        services.AddScoped<ILicenseService>(sp => new LicenseService(sp.GetRequiredService<LicenseServerClient>()));

        if (!string.IsNullOrWhiteSpace(options.KeyStoreFilePath))
        {
            // Copied into a local so the factory captures a string already checked as non-blank.
            string keyStoreFilePath = options.KeyStoreFilePath;
            services.AddSingleton<ILicenseKeyStore>(_ => new JsonLicenseKeyStore(keyStoreFilePath));
            // GetService returns null when no legacy provider is registered, and LicenseManager
            // then receives null.
            services.AddScoped<ILicenseManager>(sp =>
                new LicenseManager(
                    sp.GetRequiredService<ILicenseService>(),
                    sp.GetRequiredService<ILicenseKeyStore>(),
                    sp.GetService<ILegacyLicenseProvider>()));
        }

        return services;
    }
}
