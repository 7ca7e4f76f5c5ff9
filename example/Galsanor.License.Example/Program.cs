// The host application's part: registers the library, then gets, checks and lists the licences.
using Galsanor.License.Abstractions;
using Galsanor.License.DependencyInjection;
using Galsanor.License.Models;
using Microsoft.Extensions.DependencyInjection;

// Exactly three arguments are needed: the server address, the key-store file path and the software
// name. Any other count prints the usage line and ends with exit code 1 before anything is
// registered.
if (args.Length != 3)
{
    Console.WriteLine("Uso: Galsanor.License.Example <indirizzo del server> <file delle chiavi> <nome del software>");
    return 1;
}

ServiceCollection services = new();
// A missing BaseAddress makes AddGalsanorLicense throw. KeyStoreFilePath must be set too, or the
// store and ILicenseManager are never registered and the GetRequiredService call below throws.
services.AddGalsanorLicense(options =>
{
    options.BaseAddress = new Uri(args[0]);
    options.KeyStoreFilePath = args[1];
});

using ServiceProvider provider = services.BuildServiceProvider();
ILicenseManager manager = provider.GetRequiredService<ILicenseManager>();

// The 64-character key is created on the first call and stored. Later calls for the same software
// name return the stored key.
string licenseKey = await manager.GetOrCreateLicenseKeyAsync(args[2]);
Console.WriteLine($"Chiave di licenza da inviare al venditore: {licenseKey}");

LicenseCheckResult result = await manager.EnsureLicenseAsync(new LicenseCheckContext { SoftwareName = args[2] });
Console.WriteLine($"Stato: {result.Status}, abilitata: {result.IsEnabled}, CAL: {result.CalCount}");
Console.WriteLine($"Motivo: {result.Reason}");
// Error is set when the server could not be reached, for example an HttpRequestException. In that
// case Status is InvalidLicense.
if (result.Error is not null)
{
    Console.WriteLine($"Errore: {result.Error.Message}");
}

foreach (LicenseState license in await manager.GetLicensesAsync())
{
    Console.WriteLine($"Licenza {license.SoftwareName}: {license.Status}");
}

// The exit code is 0 whenever the run gets this far, whatever the licence status.
return 0;
