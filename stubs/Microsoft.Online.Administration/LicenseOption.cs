// Stand-in for Microsoft.Online.Administration.LicenseOption of the MSOnline PowerShell module, which no
// registry serves. The code only uses it as an array element type (O365User, O365UserLicenses).
namespace Microsoft.Online.Administration
{
    public class LicenseOption
    {
    }
}
