/*
 * Adds to the partial RedemptionEngine class a private enum that holds extra MAPI property tag
 * values.
 */
#region usings


using Redemption;

using ADODB;

#endregion

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        private enum AdditionalMAPIEnums
        {
            PR_PROFILE_USER_SMTP_EMAIL_ADDRESS = 0x6641001F,
            PR_EMSMDB_SECTION_UID = 0x3D150102,
            PR_STORE_PROVIDERS = 0x3D000102
        }
    }
    
}
