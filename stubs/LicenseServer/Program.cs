// Stand-in for the Galsanor licence server, which can't be had here. It answers the two calls of
// src/Api/ApiClient.cs and always refuses: no answer of it enables a licence.
// Start: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:PORT
using Galsanor.License.Api.Requests;
using Galsanor.License.Api.Responses;

WebApplication app = WebApplication.Create(args);

// The activation key is the device's key with its control code replaced by "00L3" (InvalidLicense).
app.MapPost("api/Licenses/CheckLicense", (CheckLicenseRequest request) => new CheckLicenseResponse
{
    Success = false,
    ActivationKey = request.DeviceId.PadRight(60)[..60] + "00L3",
    CheckKey = string.Empty,
});

app.MapPost("api/Licenses/MigrateLicense", (MigrateLicenseRequest request) => new MigrateLicenseResponse
{
    Success = false,
    Message = $"La migrazione della licenza {request.OldDeviceId} è stata rifiutata.",
});

app.Run();
