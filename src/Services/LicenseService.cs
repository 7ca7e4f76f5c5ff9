using System.Diagnostics;
using System.Management;
using Galsanor.License.Abstractions;
using Galsanor.License.Api;
using Galsanor.License.Api.Requests;
using Galsanor.License.Api.Responses;
using Galsanor.License.Enums;
using Galsanor.License.Models;

namespace Galsanor.License.Services;

/// <summary>
/// Validates and generates license keys bound to the machine's processor and disk identifiers.
/// On Linux the diskId falls back to blkid, /etc/fstab UUID or HOSTNAME, and the
/// processor ID falls back to /proc/cpuinfo processor lines.
/// </summary>
public class LicenseService : ILicenseService
{
  #region Private Fields and Constants

  private readonly LicenseServerClient _server;

  /// <summary>
  /// This is necessary to create key tha goes between software owner and client software. It does not change
  /// according to machine attributes.
  /// </summary>
  private static readonly DateTime _secretDate = new(2011, 11, 11);

  /// <summary>
  /// These static caches are shared by every instance in the process. An empty lookup result is not
  /// cached and is retried.
  /// </summary>
  private static string _processorId = string.Empty;

  private static string _diskId = string.Empty;

  #endregion

  #region Constructors

  public LicenseService(HttpClient httpClient)
      : this(new LicenseServerClient(httpClient))
  {
  }

  internal LicenseService(LicenseServerClient serverClient)
  {
    _server = serverClient;
  }

  #endregion

  /// <summary>
  /// Contains/returns errors raised during code execution
  /// </summary>
  public Exception? LastException { get; set; }

  /// <summary>
  /// This is used to see if the software is abouve the legal limit
  /// </summary>
  public async Task<LicenseValidationResult> CheckLicense(LicenseValidationRequest request)
  {
    // A key not built for this machine's processor and disk ids is rejected before any server
    // call.
    if (!KeyIsValid(request.LicenseKey))
    {
      return new LicenseValidationResult(LicenseStatus.InvalidLicense);
    }

    // Built with the license key layout but dated with _secretDate; its random padding still
    // differs on each call.
    string modifiedId = CreateLicenseKeyInternal(GetProcessorId(), GetDiskId(), _secretDate);

    CheckLicenseResponse? checkResponse = await CheckLicenseAsync(new()
    {
      Customer = request.Customer,
      DeviceId = request.LicenseKey,
      ModifiedDeviceId = modifiedId,
      ServerName = request.Company,
      SalesPerson = request.User,
      InstalledVersion = request.SoftwareVersion,
      SoftwareName = request.SoftwareName,
    });
    // Null covers both thrown exceptions and non-success status codes. Either way, only the stored
    // check key decides the outcome.
    if (checkResponse is null)
    {
      return CheckLicenseOffline(request.CheckKey, request.LastActivationKey);
    }

    LicenseStatus status = LicenseStatusHelper.FromActivationKey(checkResponse.ActivationKey);
    // Enabled statuses must also pass the 100-day date rule; otherwise InvalidLicense is returned
    // with the server's keys.
    if (LicenseStatusHelper.IsEnabled(status) && !ActivationKeyIsValid(request.LicenseKey, checkResponse.ActivationKey))
    {
      return new LicenseValidationResult(LicenseStatus.InvalidLicense, checkResponse.CheckKey, checkResponse.ActivationKey);
    }

    return new LicenseValidationResult(status, checkResponse.CheckKey, checkResponse.ActivationKey);
  }

  /// <returns>The key corresponding to the software: it have to be sent to the software seller in order to get
  /// an activation key</returns>
  public string CreateLicenseKey()
  {
    return CreateLicenseKeyInternal(GetProcessorId(), GetDiskId());
  }

  public async Task<LicenseMigrationResult> MigrateLicense(LicenseMigrationRequest request)
  {
    MigrateLicenseRequest payload = new()
    {
      OldDeviceId = request.OldLicenseKey,
      NewDeviceId = request.NewLicenseKey,
      Customer = request.Customer,
      ServerName = request.Company,
      SalesPerson = request.User,
      InstalledVersion = request.SoftwareVersion,
      SoftwareName = request.SoftwareName,
    };

    IApiResponse<MigrateLicenseResponse> response = await _server.MigrateLicense(payload);

    if (!response.IsSuccessStatusCode || response.Content is null)
    {
      return new LicenseMigrationResult { Success = false };
    }

    return new()
    {
      Success = response.Content.Success,
      Message = response.Content.Message,
    };
  }

  /// <summary>
  /// Gets number of CALs from activation key
  /// </summary>
  public int GetCALsFromActivationKey(string activationKey)
  {
    // Keys under 76 characters carry no CALs. The count is the digits at positions 68 and 75; for
    // example '0' and '5' give 5.
    if (activationKey.Length < 76)
    {
      return 0;
    }
    string str = activationKey.Substring(64, 12);
    if (string.IsNullOrEmpty(str))
    {
      return 0;
    }
    return int.Parse($"{str[4]}{str[11]}");
  }

  #region Private Methods

  private string CreateLicenseKeyInternal(string processorId, string diskId)
  {
    // Stamped with the current date, so the key records when it was created.
    return CreateLicenseKeyInternal(processorId, diskId, DateTime.Now);
  }

  private string CreateLicenseKeyInternal(string processorId, string diskId, DateTime date)
  {
    // Se vuole da 24 caratteri
    string cpuNumber = processorId + GetRandomString(24 - processorId.Length);
    string diskNumber = diskId + GetRandomString(24 - diskId.Length);
    string cpu = processorId.Length.ToString().PadLeft(2, '0');
    string disk = diskId.Length.ToString().PadLeft(2, '0');
    string day = date.Day.ToString().PadLeft(2, '0');
    string month = date.Month.ToString().PadLeft(2, '0');
    string year = date.Year.ToString().PadLeft(4, '0');
    string retVal = string.Empty;

    // The offsets are: cpu length 0-1, day 2-3, cpu id 4-27, year 28-31, disk length 32-33, month
    // 34-35, disk id 36-59 and control code 60-63. GetDateFromKey and KeyIsValid read these same
    // offsets.
    retVal += cpu;                          // 2: lunghezza proccessorId
    retVal += day;                          // 2: giorno sotto forma di stringa
    retVal += cpuNumber;                    // 24: processorId completato con caratteri casuali
    retVal += year;                         // 4: anno
    retVal += disk;                         // 2: Lunghezza diskId
    retVal += month;                        // 2
    retVal += diskNumber;                   // 24: diskId completato con caratteri casuali
    // The sum of all digits in the first 60 characters, with letters skipped. At most 60 nines
    // give 540, so four digits suffice.
    int controlCode = GetDigitsSum(retVal); // 4
    string sControlCode = controlCode.ToString().PadLeft(4, '0');
    retVal += sControlCode;                 // Totale 64

    return retVal;
  }

  /// <summary>
  /// Exceptions are stored in LastException and turned into null, so server failures do not
  /// propagate from here.
  /// </summary>
  private async Task<CheckLicenseResponse?> CheckLicenseAsync(CheckLicenseRequest request)
 {
    try
    {
      IApiResponse<CheckLicenseResponse> response = await _server.CheckLicense(request);
      if (!response.IsSuccessStatusCode)
      {
        return null;
      }

      return response.Content;
    }
    catch (Exception ex)
    {
      LastException = ex;
      return null;
    }
  }

  private LicenseValidationResult CheckLicenseOffline(string oldCheckKey, string activationKey)
  {
    // Without a previous check key there is no last-contact date, so offline use is refused.
    if (string.IsNullOrEmpty(oldCheckKey))
    {
      return new LicenseValidationResult(LicenseStatus.InvalidLicense, oldCheckKey, activationKey);
    }

    // Questa è la data dell'ultima connessione con il server
    DateTime dataUltimaConnessione = GetDateFromKey(oldCheckKey);
    // The window runs from the key's date at midnight to four days later. For example, a key dated
    // 10 March is accepted until 14 March 00:00. A clock set before that date also fails.
    DateTime Now = DateTime.Now;

    // Se la data attuale sta fuori dal range -> licenza non valida
    if (Now < dataUltimaConnessione || Now > dataUltimaConnessione.AddDays(4))
    {
      // In questo modo fa scadere la data
      dataUltimaConnessione = dataUltimaConnessione.AddYears(-1);
      // Creo una nuova Check Key
      string newCheckKey = CreateLicenseKeyInternal(GetProcessorId(), GetDiskId(), dataUltimaConnessione);
      // Once this key is saved, every later offline check also falls outside the window.
      return new LicenseValidationResult(LicenseStatus.InvalidLicense, newCheckKey, activationKey);
    }

    return new LicenseValidationResult(LicenseStatus.ValidLicense, oldCheckKey, activationKey);
  }

  private string GetProcessorId()
  {
    if (!string.IsNullOrEmpty(_processorId))
    {
      return _processorId;
    }

    IEnumerable<string> processorIds = OperatingSystem.IsWindows()
        ? GetProcessorIds()
        : OperatingSystem.IsLinux() ? GetProcessorIdsLinux() : Enumerable.Empty<string>();
    // Unsupported platforms or no ids give an empty string, which is not cached.
    if (!processorIds.Any())
    {
      return string.Empty;
    }

    // The first id in sorted order is used, so the result does not depend on enumeration order.
    _processorId = (processorIds.FirstOrDefault() ?? string.Empty).ToUpper();

    return _processorId;
  }

  private IEnumerable<string> GetProcessorIds()
  {
    if (!OperatingSystem.IsWindows())
    {
      return Enumerable.Empty<string>();
    }

    ManagementClass mc = new("win32_processor");
    ManagementObjectCollection moc = mc.GetInstances();
    List<string> ids = new();
    foreach (ManagementObject mo in moc.Cast<ManagementObject>())
    {
      string? id = mo.Properties["processorID"].Value.ToString();
      if (id is not null && !ids.Contains(id))
      {
        ids.Add(id);
      }
    }
    return ids.OrderBy(x => x);
  }

  /// <summary>
  /// On Linux the processor "ID" is taken from every "processor" line found in /proc/cpuinfo (core index).
  /// If the file cannot be read, the HOSTNAME is used instead.
  /// </summary>
  private IEnumerable<string> GetProcessorIdsLinux()
  {
    try
    {
      string cpuInfo = File.ReadAllText("/proc/cpuinfo");
      List<string> ids = new();
      foreach (string line in cpuInfo.Split('\n'))
      {
        if (line.StartsWith("processor\t:") || line.StartsWith("processor:"))
        {
          string id = line.Split(':')[1].Trim();
          if (!ids.Contains(id))
          {
            ids.Add(id);
          }
        }
      }
      return ids.OrderBy(x => x);
    }
    catch
    {
      // HOSTNAME is used only when /proc/cpuinfo cannot be read, not when it has no processor
      // lines.
      string? hostname = Environment.GetEnvironmentVariable("HOSTNAME");
      return hostname is null ? Enumerable.Empty<string>() : new[] { hostname };
    }
  }

  private string GetDiskId()
  {
    // Cached once non-blank. On platforms other than Windows and Linux it stays empty.
    if (!string.IsNullOrWhiteSpace(_diskId))
    {
      return _diskId;
    }

    if (OperatingSystem.IsWindows())
    {
      _diskId = GetDiskIdWindows();
    }

    if (OperatingSystem.IsLinux())
    {
      _diskId = GetDiskIdLinux();
    }

    _diskId = _diskId.ToUpper();
    return _diskId;
  }

  private string GetDiskIdWindows()
  {
    if (!OperatingSystem.IsWindows())
    {
      return string.Empty;
    }

    try
    {
      // Only the C: volume serial number is used; any WMI failure yields an empty id.
      ManagementObject disk = new("win32_logicaldisk.deviceid=\"C:\"");
      disk.Get();
      return disk["VolumeSerialNumber"].ToString() ?? string.Empty;
    }
    catch
    {
      return string.Empty;
    }
  }

  /// <summary>
  /// Returns a per-machine identifier on non-Windows platforms. It first tries <c>blkid</c> (the canonical
  /// Linux tool to read block-device UUIDs), then falls back to /etc/fstab, and finally to the HOSTNAME.
  /// </summary>
  private string GetDiskIdLinux()
  {
    try
    {
      using (Process blkid = new())
      {
        blkid.StartInfo.FileName = "blkid";
        blkid.StartInfo.Arguments = "/";
        blkid.StartInfo.RedirectStandardOutput = true;
        blkid.StartInfo.UseShellExecute = false;
        blkid.Start();
        blkid.WaitForExit();
        string output = blkid.StandardOutput.ReadToEnd();
        if (!string.IsNullOrWhiteSpace(output) && output.Contains("UUID="))
        {
          // Takes the first UUID value, up to its closing quote.
          return output.Split("UUID=")[1].Split("\"")[0];
        }
      }

      if (File.Exists("/etc/fstab"))
      {
        foreach (string line in File.ReadAllText("/etc/fstab").Split('\n'))
        {
          if (line.Contains("/") && line.Contains("UUID="))
          {
            // Uses the first fstab line containing a slash and a UUID, up to the next whitespace.
            return line.Split("UUID=")[1].Split()[0];
          }
        }
      }
    }
    catch
    {
      // Not available: fall back to hostname.
    }

    return Environment.GetEnvironmentVariable("HOSTNAME") ?? string.Empty;
  }

  private string GetRandomString(int length)
  {
    const string charPool = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    Random rand = new();
    char[] chars = new char[length];
    for (int i = 0; i < length; i++)
    {
      int z = rand.Next(charPool.Length - 1);
      chars[i] = charPool[z];
    }
    return new string(chars);
  }

  private DateTime GetDateFromKey(string licenseKey)
  {
    // The day, year and month follow the key layout offsets. Non-numeric parts give
    // DateTime.MinValue.
    string day = licenseKey.Substring(2, 2);
    string month = licenseKey.Substring(34, 2);
    string year = licenseKey.Substring(28, 4);

    if (!int.TryParse(day, out int iDay))
    {
      return DateTime.MinValue;
    }

    if (!int.TryParse(month, out int iMonth))
    {
      return DateTime.MinValue;
    }

    if (!int.TryParse(year, out int iYear))
    {
      return DateTime.MinValue;
    }

    return new(iYear, iMonth, iDay);
  }

  private bool KeyIsValid(string licenseKey)
  {
    // A valid key has 64 characters and a matching control code, and it embeds exactly this
    // machine's processor and disk ids.
    if (licenseKey.Length != 64)
    {
      return false;
    }

    string checkKey = licenseKey.Substring(60, 4);
    // For example, a prefix whose digits sum to 123 requires the last four characters to be
    // "0123".
    string calculatedCheckKey = CalculateControlCode(licenseKey[..60]);

    if (checkKey != calculatedCheckKey)
    {
      return false;
    }

    // The two-digit length prefix says how much of the 24-character field is the real id; the rest
    // is random padding.
    if (!short.TryParse(licenseKey[..2], out short processorIdLength))
    {
      return false;
    }

    string procId = licenseKey.Substring(4, processorIdLength);
    string realProcessorId = GetProcessorId();
    if (procId != realProcessorId)
    {
      return false;
    }

    if (!short.TryParse(licenseKey.Substring(32, 2), out short diskIdLength))
    {
      return false;
    }

    string diskId = licenseKey.Substring(36, diskIdLength);
    string realDiskId = GetDiskId();
    if (diskId != realDiskId)
    {
      return false;
    }

    return true;
  }

  private string CalculateControlCode(string str)
  {
    return GetDigitsSum(str).ToString().PadLeft(4, '0');
  }

  private int GetDigitsSum(string str)
  {
    int sum = 0;
    for (int j = 0; j < str.Length; j++)
    {
      // GetNumericValue returns -1 for non-numeric characters, so those are skipped.
      short onlyNumber = (short)char.GetNumericValue(str[j]);
      if (onlyNumber < 0)
      {
        continue;
      }
      sum += onlyNumber;
    }
    return sum;
  }

  private bool ActivationKeyIsValid(string licenseKey, string activationKey)
  {
    // Recupero la data da licenseKey ed activationKey
    DateTime licenseCreationTime = GetDateFromKey(licenseKey);
    DateTime licenseActivationTime = GetDateFromKey(activationKey);

    // The activation key's date must be exactly 100 days after the license key's. For example, a
    // key created on 1 March needs an activation key dated 9 June.
    if (licenseCreationTime.AddDays(100) != licenseActivationTime)
    {
      return false;
    }

    return true;
  }

  #endregion Private Methods
}
