using Redemption;

namespace Common
{
    public static class RedemptionExtensions
    {
        /// <summary>
        /// Logs the session on to the named profile; the options are handed on as they are.
        /// </summary>
        public static void Logon(this RDOSession session, string profileName, params object[] options)
        {
            session.Logon(profileName, options);
        }
    }
}
