/*
 * Tests ILicenseService, which builds this machine's 64-character key and checks it with the
 * server. The key holds a processor code, the date and a four-digit sum of its digits. Keys that
 * don't match this machine are refused before any request. The status is read from the activation
 * key, and a failed call falls back to the last stored keys. The tests also cover licence
 * migration and reading the CAL count from an activation key.
 */
using System.Net;
using Galsanor.License.Abstractions;
using Galsanor.License.Enums;
using Galsanor.License.Models;

namespace Galsanor.License.Tests;

public class LicenseServiceTests
{
    [Fact]
    public void CreateLicenseKey_BindsTheKeyToThisProcessorAndToday()
    {
        using TestHost host = new();

        string key = host.Get<ILicenseService>().CreateLicenseKey();

        Assert.Equal(64, key.Length);
        // Linux: the first "processor" line of /proc/cpuinfo, core 0.
        Assert.Equal("01", key[..2]);
        // Index 4 holds '0'. One of the ForeignKeys cases changes this position.
        Assert.Equal('0', key[4]);
        // DateOf takes the day from 2–3, the year from 28–31 and the month from 34–35.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), TestHost.DateOf(key));
        // The last four characters are the sum of the digits among the first 60, padded to four
        // digits. Rebuilding them from key[..60] must give the same key.
        Assert.Equal(TestHost.WithControlCode(key[..60]), key);
    }

    [Fact]
    public async Task CheckLicense_PostsTheKeyAndTakesTheStatusFromTheActivationKey()
    {
        string key = string.Empty;
        using TestHost host = new(() => TestHost.Json(new { success = false, activationKey = key[..60] + "00L1" }));
        ILicenseService service = host.Get<ILicenseService>();
        key = service.CreateLicenseKey();

        LicenseValidationResult result = await service.CheckLicense(new() { LicenseKey = key, SoftwareName = "Gestionale" });

        // Code "00L1" reads as ExpiredDemo, whatever the reply's success flag says.
        Assert.Equal(LicenseStatus.ExpiredDemo, result.Status);
        Assert.Equal(key[..60] + "00L1", result.ActivationKey);
        (HttpRequestMessage request, string body) = Assert.Single(host.Requests);
        // The request URL is BaseAddress plus "api/Licenses/CheckLicense".
        Assert.Equal("http://licenze.test/api/Licenses/CheckLicense", request.RequestUri!.ToString());
        Assert.Contains($"\"deviceId\":\"{key}\"", body);
        Assert.Contains("\"softwareName\":\"Gestionale\"", body);
    }

    /// <summary>
    /// Each case alters a valid key: truncating it to 63 characters; raising the control code by
    /// one, e.g. "0123" becomes "0124"; or setting index 4 to '9' and recomputing the control code,
    /// so only the machine part differs.
    /// </summary>
    public static TheoryData<Func<string, string>> ForeignKeys => new()
    {
        key => key[..63],
        key => key[..60] + (int.Parse(key[60..]) + 1).ToString("0000"),
        key => TestHost.WithControlCode(key[..4] + "9" + key[5..60]),
    };

    [Theory]
    [MemberData(nameof(ForeignKeys))]
    public async Task CheckLicense_RefusesAKeyThatIsNotThisMachinesWithNoCall(Func<string, string> forge)
    {
        using TestHost host = new(() => TestHost.Json(new { success = true }));
        ILicenseService service = host.Get<ILicenseService>();

        LicenseValidationResult result = await service.CheckLicense(new() { LicenseKey = forge(service.CreateLicenseKey()) });

        Assert.Equal(LicenseStatus.InvalidLicense, result.Status);
        // No request was recorded, so the refusal comes from the local comparison, not from the
        // server.
        Assert.Empty(host.Requests);
    }

    [Fact]
    public async Task CheckLicense_RefusesAnEnabledAnswerNotDatedHundredDaysAfterTheKey()
    {
        string key = string.Empty;
        using TestHost host = new(() => TestHost.Json(new { success = true, activationKey = key[..60] + "00OK" }));
        ILicenseService service = host.Get<ILicenseService>();
        key = service.CreateLicenseKey();

        LicenseValidationResult result = await service.CheckLicense(new() { LicenseKey = key });

        // The enabled code and success flag are overridden, and the result is InvalidLicense and
        // not enabled.
        Assert.Equal(LicenseStatus.InvalidLicense, result.Status);
        Assert.False(result.IsEnabled);
    }

    [Fact]
    public async Task CheckLicense_WithAnErrorStatusAndAStaleCheckKey_IsInvalidWithACheckKeyDatedAYearBack()
    {
        using TestHost host = new(() => new HttpResponseMessage(HttpStatusCode.InternalServerError));
        ILicenseService service = host.Get<ILicenseService>();
        // The stored check key is dated five days ago.
        DateTime lastCheck = DateTime.Today.AddDays(-5);

        LicenseValidationResult result = await service.CheckLicense(new()
        {
            LicenseKey = service.CreateLicenseKey(),
            CheckKey = TestHost.KeyDated(lastCheck),
            LastActivationKey = "attivazione",
        });

        Assert.Equal(LicenseStatus.InvalidLicense, result.Status);
        // After an HTTP error status, the returned check key is dated one year before the stored
        // one. For example, a last check on 10 March 2025 comes back as 10 March 2024.
        Assert.Equal(lastCheck.AddYears(-1).ToString("yyyy-MM-dd"), TestHost.DateOf(result.CheckKey));
        // The stored activation key is passed through unchanged.
        Assert.Equal("attivazione", result.ActivationKey);
        // An error status code leaves LastException null.
        Assert.Null(service.LastException);
    }

    [Fact]
    public async Task MigrateLicense_PostsBothKeysAndPassesOnTheRefusal()
    {
        using TestHost host = new(() => TestHost.Json(new { success = false, message = "rifiutata" }));

        LicenseMigrationResult result = await host.Get<ILicenseService>().MigrateLicense(new() { OldLicenseKey = "vecchia", NewLicenseKey = "nuova" });

        Assert.False(result.Success);
        Assert.Equal("rifiutata", result.Message);
        // Both keys are sent as oldDeviceId and newDeviceId, in that order.
        Assert.Contains("\"oldDeviceId\":\"vecchia\",\"newDeviceId\":\"nuova\"", Assert.Single(host.Requests).Body);
    }

    [Fact]
    public async Task MigrateLicense_OnAnErrorStatus_Fails()
    {
        using TestHost host = new(() => new HttpResponseMessage(HttpStatusCode.BadRequest));

        LicenseMigrationResult result = await host.Get<ILicenseService>().MigrateLicense(new());

        Assert.False(result.Success);
        // An error status gives an empty Message, not null.
        Assert.Empty(result.Message);
    }

    [Theory]
    [InlineData(75, 0)]
    [InlineData(76, 48)]
    public void GetCALsFromActivationKey_ReadsTwoDigitsAfterTheKey(int length, int cals)
    {
        using TestHost host = new();
        // The status code sits at positions 60–63, and the CAL digits follow at 68 and 75. Cutting
        // the key to 75 characters drops the '8', so the method returns 0 instead of a partial
        // value. At 76 characters it reads "4" and "8" as 48.
        string activationKey = (new string('0', 64) + TestHost.CalBlock)[..length];

        Assert.Equal(cals, host.Get<ILicenseService>().GetCALsFromActivationKey(activationKey));
    }
}
