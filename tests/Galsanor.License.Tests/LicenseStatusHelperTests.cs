/*
 * Tests the status helper that reads a licence status from the four characters after an activation
 * key's first 60. Codes must match exactly; anything else counts as InvalidLicense. Only
 * ValidLicense and DemoLicense count as enabled.
 */
using Galsanor.License.Enums;

namespace Galsanor.License.Tests;

public class LicenseStatusHelperTests
{
    [Fact]
    public void FromActivationKey_ReadsTheCodeAfterTheFirstSixtyCharacters()
    {
        // The CAL block after position 64 does not affect the status.
        LicenseStatus status = LicenseStatusHelper.FromActivationKey(new string('0', 60) + "00DE" + TestHost.CalBlock);

        Assert.Equal(LicenseStatus.DemoLicense, status);
        Assert.True(status.IsEnabled());
    }

    [Fact]
    public void FromActivationKey_RefusesAKeyShorterThanSixtyFourCharacters()
    {
        // 59 zeros plus "00OK" make 63 characters, one short of the code's end, so reading it
        // throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => LicenseStatusHelper.FromActivationKey(new string('0', 59) + "00OK"));
    }

    [Theory]
    [InlineData("00OK", LicenseStatus.ValidLicense)]
    [InlineData("00DE", LicenseStatus.DemoLicense)]
    [InlineData("00L1", LicenseStatus.ExpiredDemo)]
    [InlineData("00L2", LicenseStatus.ExpiredLicense)]
    [InlineData("00L3", LicenseStatus.InvalidLicense)]
    [InlineData("00ok", LicenseStatus.InvalidLicense)]
    public void FromWSCode_MatchesExactlyAndCaseSensitively(string code, LicenseStatus expected)
    {
        Assert.Equal(expected, LicenseStatusHelper.FromWSCode(code));
    }

    [Fact]
    public void IsEnabled_OnlyForValidAndDemoLicences()
    {
        LicenseStatus[] enabled = Enum.GetValues<LicenseStatus>().Where(s => s.IsEnabled()).ToArray();

        // Enum.GetValues orders values by number, so ValidLicense's value lies below
        // DemoLicense's.
        Assert.Equal(new[] { LicenseStatus.ValidLicense, LicenseStatus.DemoLicense }, enabled);
    }
}
