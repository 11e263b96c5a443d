using CV.GLL.Common;

namespace BravoTro.MigrationAssistant.ReportingAPI
{
    /// <summary>
    /// The PC's inventory as the activation service takes it.
    /// </summary>
    public class PayLoad
    {
        public string AdDomainName { get; set; }
        public string AppInstallationDate { get; set; }
        public string AppVersion { get; set; }
        public string DriveSpaceKB { get; set; }
        public string Image { get; set; }
        public string LanguageIDs { get; set; }
        public int MeasuredUploadSpeedKBPerSec { get; set; }
        public long MemorySize { get; set; }
        public string Notes { get; set; }
        public string OfficeVersion { get; set; }
        public string OutlookVersion { get; set; }
        public string Os { get; set; }
        public bool PatchMissing { get; set; }
        public string SystemType { get; set; }

        public override string ToString()
        {
            return this.ToJson();
        }
    }

    /// <summary>
    /// The activation request: the user's Office 365 address and password and the PC's inventory.
    /// </summary>
    public class OutlookSetupReport
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public PayLoad PayLoad { get; set; }

        public OutlookSetupReport(string email, string password, PayLoad payLoad)
        {
            Email = email;
            Password = password;
            PayLoad = payLoad;
        }
    }

    /// <summary>
    /// The activation service's answer. type is "SkoaActivationResponse", or "error" with the HTTP
    /// status and message of a refused request; error is the text for the user.
    /// </summary>
    public class SkoaActivationResponse
    {
        public string type { get; set; }
        public SkoaActivationErrorCode result { get; set; }
        public string error { get; set; }
        public int status { get; set; }
        public string message { get; set; }
    }

    public enum SkoaActivationErrorCode
    {
        SKOA_ERR_NONE,
        SKOA_ERR_HTTP,
        BAD_REQUEST
    }
}
