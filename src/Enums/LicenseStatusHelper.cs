namespace Galsanor.License.Enums;

public static class LicenseStatusHelper
{
    /// <summary>
    /// Indica se la funzionalità è consentita.
    /// </summary>
    /// <returns><c>true</c> if this instance is enabled; otherwise, <c>false</c>.</returns>
    public static bool IsEnabled(this LicenseStatus controlCode) => controlCode is LicenseStatus.ValidLicense or LicenseStatus.DemoLicense;

    /// <summary>
    /// Estrae lo stato di licenza dalla chiave di attivazione.
    /// </summary>
    /// <param name="activationKey">Chiave di attivazione.</param>
    /// <returns>Stato di licenza.</returns>
    public static LicenseStatus FromActivationKey(string activationKey)
    {
        // Keys shorter than 64 characters have no control code and are rejected instead of read as
        // invalid.
        if (activationKey.Length < 64)
        {
            throw new ArgumentOutOfRangeException(nameof(activationKey), "activationKey dev'essere di almeno 64 caratteri");
        }

        // Takes the four characters at index 60 to 63. For a 64-character key these are the last
        // four characters.
        return FromWSCode(activationKey[60..64]);
    }

    /// <summary>
    /// Estrae lo stato di licenza dal codice di controllo ws.
    /// </summary>
    /// <param name="controlCode">Codice ws di 4 caratteri.</param>
    /// <returns>Stato corrispondente al codice di controllo.</returns>
    public static LicenseStatus FromWSCode(string controlCode)
    {
        // Matching is exact and case-sensitive. Any unknown code, including a lower-case variant,
        // maps to InvalidLicense.
        return controlCode switch
        {
            "00L1" => LicenseStatus.ExpiredDemo,
            "00L2" => LicenseStatus.ExpiredLicense,
            "00L3" => LicenseStatus.InvalidLicense,
            "00DE" => LicenseStatus.DemoLicense,
            "00OK" => LicenseStatus.ValidLicense,
            _ => LicenseStatus.InvalidLicense,
        };
    }
}

public enum LicenseStatus
{
    ValidLicense,
    ExpiredDemo,
    ExpiredLicense,
    InvalidLicense,
    DemoLicense
}
