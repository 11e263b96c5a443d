namespace BravoTro.MigrationAssistant.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using GALLANIX.Common.Types;
    using CV.GLL.Common.Net;
    using BravoTro.MigrationAssistant.Helpers.Logging;

    /// <summary>
    /// provides mechanisms for resolving 365 accounts and their servers & proxies
    /// </summary>
    public class ClientAutodiscover
    {
        /// <summary>
        /// Determines whether a server string is actually a 365 user name
        /// </summary>
        /// <param name="server">server path string to check</param>
        /// <returns></returns>
        public static bool ServerIsConnectionPoint(string server)
        {
            // Null and empty are both reported as not being a user name, with a logged warning.
            if (string.IsNullOrEmpty(server))
            {
                LoggingHelper.Log("Error: ServerIsConnectionPoint called with null server", TraceEventType.Warning, 0);
                return false;
            }

            // if it has an @ sign it's a username, not a server
            return server.Contains(@"@");
        }

        /// <summary>
        /// Retrieve the proxy and server for an Office 365 User Account
        /// </summary>
        /// <param name="UserName365">Office 365 user name</param>
        /// <param name="Password365">Office 365 user password</param>
        /// <param name="EmailAddress365">Office 365 user email address</param>
        /// <param name="useDomain">whether user wants falling back on domain based autodiscover</param>
        /// <param name="server365">Server to replace the current server with</param>
        /// <param name="proxy365">Proxy to replace the current proxy with</param>
        /// <param name="reason">Reason for the connection point assertion from the Microsoft cloud autodiscover service</param>
        /// <param name="autodiscoverException">if discover fails, this contains the exception detail</param>
        /// <returns>true if successful, otherwise false and the reason is placed in out parameter reason.</returns>
        public static bool RetrieveAutodiscovery(
            string UserName365,
            string Password365,
            string EmailAddress365,
            bool useDomain,
            ref string server365,
            ref string proxy365,
            out string reason,
            out Exception autodiscoverException)
        {
            // Both out values are cleared first so that a success leaves no reason or exception
            // from an earlier call.
            autodiscoverException = null;
            reason = string.Empty;

            try
            {
                AutodiscoverResponse autoDiscoverResponse = null;
                string autoDiscoverServer = "N/A";

                // When domain discovery is requested it is the only path tried. If every address
                // fails, the method returns at the check below, and the public endpoint further
                // down is never reached.
                if (useDomain)
                {
                    // query for 365 to see if they are an endpoint
                    // then other strategies / attempts also
                    string firstLevelDomain = string.Empty;

                    List<string> urlsToCheck = new List<string>();

                    // firstLevelDomain is filled in by reference here. The SCP lookup runs only
                    // when the machine is in a directory domain.
                    if (ActiveDirectoryHelper.isActiveDirectoryDomain(ref firstLevelDomain))
                    {
                        LoggingHelper.Log(
                            $"RetrieveAutodiscovery: Check for SCP redirects for the AD domain", 
                                TraceEventType.Verbose, 0);

                        // SCP addresses come first in the list, so directory-published endpoints
                        // are tried before the addresses built from the email domain.
                        urlsToCheck = ActiveDirectoryHelper.GetSCPUrls(
                                            null,
                                             firstLevelDomain);
                    }

                    // if it is not an AD domain - then we need to extract it from the email address

                    string testDomain = ClientAutodiscover.GetDomainFromEmailAddress(EmailAddress365);
                
                    // An empty domain means the email address could not be parsed. The two
                    // domain-based addresses are then skipped, and only SCP addresses, if any,
                    // remain.
                    if (!string.IsNullOrEmpty(testDomain))
                    {
                        firstLevelDomain = testDomain;

                        urlsToCheck.Add($"https://{firstLevelDomain}");
                        urlsToCheck.Add($"https://autodiscover.{firstLevelDomain}");
                    }

                    // Each address can take up to about 195 seconds (see GetServiceUrlAtAddress).
                    // After the loop, reason and autodiscoverException describe only the last
                    // address tried.
                    foreach (string url in urlsToCheck)
                    {
                        LoggingHelper.Log($"RetrieveAutodiscovery: Try Autodiscover at {url}",
                                          TraceEventType.Verbose, 0);

                        // This is recorded so that success and failure messages name the address
                        // that produced the answer.
                        autoDiscoverServer = url;
                        autoDiscoverResponse = ClientAutodiscover.GetServiceUrlAtAddress(
                                                                    UserName365, 
                                                                    Password365, 
                                                                    url,
                                                                    out reason, 
                                                                    out autodiscoverException);

                        // break if we find the connection point
                        if (autoDiscoverResponse != null)
                        {
                            break;
                        }
                    }

                    // This also covers an empty address list, which returns false with an empty
                    // reason.
                    if (autoDiscoverResponse == null)
                    {
                        LoggingHelper.Log(
                            $"RetrieveAutodiscovery: autodiscover info could not be retrieved using SCP or domain redirects.",
                                                TraceEventType.Error,
                                                2000372);
                        return false;
                    }
                }

                // if we found it we are done
                if (autoDiscoverResponse == null)
                {
                    // This value is only a label for log and reason text. The call below builds
                    // its own https addresses.
                    autoDiscoverServer = "http://autodiscover-s.outlook.com";
                    autoDiscoverResponse = ClientAutodiscover.GetServiceUrlAtOutlook(UserName365, Password365, out reason, out autodiscoverException);
                }

                // Even if we got a response, it may not be a valid response. For example it could be a 441 with no content.
                // Which is why we asked for the enhanced AutodiscoverResponse which contains the reason.

                if (autoDiscoverResponse == null)
                {
                    LoggingHelper.Log(
                            $"RetrieveAutodiscovery: autodiscover info could not be retrieved. {reason}",
                                                TraceEventType.Error,
                                                2000372);
                    return false;
                }

                string foundProxy = autoDiscoverResponse.Proxy;
                string foundServer = autoDiscoverResponse.Server;

                // A response counts as usable only when both values are present. Otherwise the ref
                // parameters keep the values the caller passed in.
                if (string.IsNullOrEmpty(foundServer) || string.IsNullOrEmpty(foundProxy))
                {
                    reason = $"RetrieveAutodiscovery: Autodiscover info retrieved has empty proxy: " 
                                + $"{foundProxy} or server: {foundServer} from {autoDiscoverServer}";

                    LoggingHelper.Log(
                            reason,
                            TraceEventType.Verbose, 0);

                    return false;
                }

                LoggingHelper.Log(
                    $"RetrieveAutodiscovery: Autodiscover retrieved proxy: {foundProxy} server: {foundServer} from {autoDiscoverServer}", 
                        TraceEventType.Verbose, 0);

                // The ref parameters are overwritten only on full success.
                server365 = foundServer;
                proxy365 = foundProxy;
                return true;
            }
            catch (Exception ex) 
            {
                LoggingHelper.LogSafe(
                            $"Exception in RetrieveAutodiscovery. ",
                            ex,
                            TraceEventType.Error,
                            2000372);
                // A reason set by an earlier failed attempt is kept in preference to the generic
                // exception text.
                if (string.IsNullOrEmpty(reason))
                {
                    reason = "Exception in Office365 autodiscover. " + ex.Message;
                }
                autodiscoverException = ex;
            }

            return false;
        }

        /// <summary>
        /// trim off @ symbol if there to get the domain to pass into the incredibly stupid autodiscover method
        /// </summary>
        /// <param name="emailAddress">email address to get the domain part of</param>
        /// <returns></returns>
        public static string GetDomainFromEmailAddress(string emailAddress)
        {
            // Any parse failure, including null input, yields an empty string instead of throwing.
            // Callers test for empty.
            string retval = string.Empty;

            try
            {
                retval = new EmailAddress(emailAddress).Domain;
            }
            catch (Exception exc)
            {
                LoggingHelper.LogSafe(
                    $"Exception attempting to GetDomainFromEmailAddress {emailAddress}",
                        exc, TraceEventType.Error, 7575757);
            }

            return retval;
        }

        /// <summary>
        /// try twice to get the autodiscover response at a given url
        /// </summary>
        /// <param name="userName">the emailaddress for the account</param>
        /// <param name="password">the password for the account</param>
        /// <param name="autodiscoverAddress">the url to use for autodiscover</param>
        /// <param name="reason">the reason for the autodiscover outcome if failed</param>
        /// <param name="returnEx">the exception if the autodiscover failed</param>
        /// <returns></returns>
        private static AutodiscoverResponse GetServiceUrlAtAddress(
            string userName,
            string password,
            string autodiscoverAddress,
            out string reason,
            out Exception returnEx)
        {
            // GetServiceUrl always assigns this. The initial value only satisfies definite
            // assignment.
            bool noRetry = true;
            reason = string.Empty;
            returnEx = null;

            AutodiscoverResponse autoDiscoverResponse = null;

            int retryCount = 0;
            // Two tries at 90 seconds each, with a 5 second pause after the first and 10 seconds
            // after the second, give a worst case of about 195 seconds per address.
            int timeout = 90 * 1000;

            while (retryCount < 2)
            {
                retryCount++;
                autoDiscoverResponse = ClientAutodiscover.GetServiceUrl(
                                                            userName, 
                                                            password, 
                                                            autodiscoverAddress, 
                                                            out reason, 
                                                            out noRetry,
                                                            out returnEx, 
                                                            timeout);

                // A definitive failure such as 401, 456 or an unresolvable name stops the loop at
                // once. A second try would get the same answer.
                if (autoDiscoverResponse != null || noRetry)
                {
                    break;
                }

                // The pause grows with the attempt number: 5 seconds, then 10 seconds.
                System.Threading.Thread.Sleep(5000*retryCount);
            }

            if (autoDiscoverResponse == null)
            {
                // retryCount is the number of attempts actually made, 1 or 2, because a definitive
                // failure ends the loop early.
                LoggingHelper.Log(
                    string.Format("Autodiscover failed '{0}' tries at '{1}' with last reason {2}", retryCount, 
                                                    autodiscoverAddress,
                                                    reason),
                                        TraceEventType.Error,
                                        2000205);
            }
            return autoDiscoverResponse;
        }

        /// <summary>
        /// Try 365 autodiscover at outlook.com
        /// </summary>
        /// <param name="userName">the email address</param>
        /// <param name="password">the password for the account</param>
        /// <param name="reason">why it failed</param>
        /// <param name="returnEx">the exception</param>
        /// <returns></returns>
        private static AutodiscoverResponse GetServiceUrlAtOutlook(string userName, string password, out string reason, out Exception returnEx)
        {
            string autodiscover = "outlook.com";
            string autodiscoverAddress = string.Format(@"https://autodiscover.{0}", autodiscover);
            // The autodiscover-s host is tried first. The plain autodiscover host is used only
            // from the third attempt on.
            string autodiscoverAddress2 = string.Format(@"https://autodiscover-s.{0}", autodiscover);
            bool noRetry = true;
            reason = string.Empty;
            returnEx = null;

            AutodiscoverResponse autoDiscoverResponse = null;
            int retryCount = 0;
            // There are up to four attempts with a 60 second timeout each. Pauses are 5, 10, 15
            // and 20 seconds. The worst case is about 240 seconds of calls plus 50 seconds of
            // waiting.
            while (retryCount < 4)
            {
                retryCount++;
                autoDiscoverResponse = ClientAutodiscover.GetServiceUrl(userName, password, autodiscoverAddress2, out reason, out noRetry, out returnEx, 1 * 60 * 1000);
                // As with the per-address loop, a failure marked as not retryable ends all
                // attempts, including the switch to the second host.
                if (autoDiscoverResponse != null || noRetry)
                {
                    break;
                }

                System.Threading.Thread.Sleep(5000 * retryCount);
                // The host switch happens only after two retryable failures against the first
                // host. A definitive failure never reaches it.
                if (retryCount == 2)
                {
                    // try the other one
                    autodiscoverAddress2 = autodiscoverAddress;
                }
            }

            if (autoDiscoverResponse == null)
            {
                LoggingHelper.Log(
                    string.Format("Autodiscover failed {0} tries at outlook.com", retryCount),
                                        TraceEventType.Error,
                                        2000205);
            }
            return autoDiscoverResponse;
        }

        /// <summary>
        /// Minimal autodiscover call for 365 in case the connector tool doesn't have powershell and we can't get 365 username and proxy
        /// </summary>
        /// <param name="userName">the 365 email address</param>
        /// <param name="password">the user password to use</param>
        /// <param name="AutodiscoverAddress">the url to use for autodiscover</param>
        /// <param name="reason">if failed this is the reason</param>
        /// <param name="noRetry">true if another attempt would not help</param>
        /// <param name="returnEx">the exception if the autodiscover failed</param>
        /// <param name="timeout">timeout in milliseconds</param>
        /// <returns>365 server balanced for the account</returns>
        private static AutodiscoverResponse GetServiceUrl(string userName, string password, string AutodiscoverAddress, out string reason, out bool noRetry, out Exception returnEx, int timeout = 1000 * 60)
        {
            returnEx = null;
            // This defaults to true, so any failure path that does not clear it is treated as
            // final. Only a null response, a 500 and a timeout are marked as worth retrying.
            noRetry = true;

            try
            {
                LoggingHelper.Log(
                    string.Format("Autodiscover server for {0} directly at {1}.", userName, AutodiscoverAddress), 
                        TraceEventType.Verbose, 0);

                // The timeout is in milliseconds and is passed straight through. Callers use 60 or
                // 90 seconds.
                AutodiscoverResponse response = CV.GLL.Common.Net.Mail.Autodiscover(userName, password, AutodiscoverAddress, timeout);

                if (response != null)
                {
                    // The server is appended directly after the period with no separator.
                    reason = "Office 365 user name and password succeeded. Autodiscover succeeded." + response.Server;
                    LoggingHelper.Log(reason, TraceEventType.Verbose, 2000209);
                    return response;
                }

                // A null result without an exception is treated as a transient condition and
                // allows a retry.
                reason = string.Format("Autodiscover returned a null response for '{0}'", userName);
                LoggingHelper.Log(reason, TraceEventType.Error, 2000209);
                noRetry = false;
                return null;
            }
            catch (Exception ex)
            {
                returnEx = ex;

                // System.Net.WebException: The web response was invalid: (401) Unauthorized.
                if (ex.Message.ToLower().Contains("(401)"))
                {
                    // A 401 can mean a wrong password, an account that is not ready, or a missing
                    // licence. None of these change between attempts, so retrying is disabled.
                    reason = "Microsoft autodiscover service returned a 401 Error. The password for the specified Office 365 mailbox is incorrect, the account is not ready, or the mailbox is not properly licensed.";
                    LoggingHelper.LogSafe(
                        string.Format("Autodiscover exception: User account {0} : {1}.", userName, reason),
                            ex, TraceEventType.Error, 0);
                    noRetry = true;
                    return null;
                }

                // Cannot find user. System.Net.WebException: The web response was invalid: (456) User Not Found.
                if (ex.Message.ToLower().Contains("(456)"))
                {
                    // A 456 means the service cannot locate the user. This is final for this
                    // address.
                    reason = "Microsoft autodiscover service returned a 456 Error. The Office 365 mailbox account is not discoverable.";
                    LoggingHelper.Log(
                        string.Format("Autodiscover exception: User account {0} : {1}. {2}", userName, reason, ex.Message),
                            TraceEventType.Warning, 0);

                    noRetry = true;
                    return null;
                }

                // The web response was invalid: (500) Can't Contact Address Book.
                if (ex.Message.ToLower().Contains("(500)"))
                {
                    // A 500 is treated as a server-side problem that may clear up, so the address
                    // is tried again.
                    reason = string.Format("Microsoft autodiscover service returned a 500 Error. '{0}'", AutodiscoverAddress);
                    LoggingHelper.Log(
                        $"Autodiscover exception: User account {userName} : {reason}. {ex.Message}",
                            TraceEventType.Warning, 0);

                    noRetry = false;
                    return null;
                }

                // System.Net.WebException: The remote name could not be resolved: 'autodiscover.xxx.onmicrosoft.com'
                if (ex.Message.ToLower().Contains("the remote name could not be resolved"))
                {
                    // A name that does not resolve will not resolve on a retry. This is common for
                    // the domain-based addresses tried first.
                    reason = string.Format("Microsoft autodiscover service path could not be resolved. '{0}'", AutodiscoverAddress);
                    LoggingHelper.Log(
                        $"Autodiscover exception: User account {userName} : {reason}. {ex.Message}",
                            TraceEventType.Warning, 0);

                    noRetry = true;
                    return null;
                }

                // A timeout?
                if (ex.Message.ToLower().Contains("the operation has timed out"))
                {
                    // A timeout is retryable. The exception text is kept in the reason shown to
                    // the user.
                    reason = "Microsoft autodiscover service did not respond. (" + ex.Message + ")";

                    LoggingHelper.Log(
                        $"Autodiscover exception: User account {userName} : {reason}. {ex.Message}",
                            TraceEventType.Warning, 0);

                    noRetry = false;
                    return null;
                }

                // Invalid / unhandled responses are returned...

                // System.InvalidOperationException: <response>
                // <accounttype>EMAIL</accounttype>
                // <action>settings</action>
                // <error xmlns="http://schemas.microsoft.com/exchange/autodiscover/response/schema/2006">
                //  <errorcode>600</errorcode><message>Invalid Request</message><debugdata /></error></response>

                // Sometimes it is a 440 (OWA only)

                // System.InvalidOperationException: <response>
                // <accounttype>EMAIL</accounttype>
                // <protocol type="WEB"><action type="redirectUrl"><redirectUrl>https://outlook.office365.com/autodiscover/autodiscover.xml</redirectUrl></action></protocol></response>

                if ((ex.Message.ToLower().Contains("<accounttype>email</accounttype>")) || ex.Message.ToLower().Contains("owaurl"))
                {
                    reason = "Microsoft autodiscover service found the account, but it may be OWA Only";
                    LoggingHelper.Log(
                        $"Autodiscover exception: User account {userName} : {reason}. {ex.Message}",
                            TraceEventType.Warning, 0);
                    noRetry = true;
                    return null;
                }

                if (ex.Message.ToLower().Contains("OWAUrl"))
                {
                    reason = "Microsoft autodiscover service did not find the mailbox.";
                    LoggingHelper.Log(
                        $"Autodiscover exception: User account {userName} : {reason}. {ex.Message}",
                            TraceEventType.Warning, 0);
                    noRetry = true;
                    return null;
                }

                // The text of this message is taken as proof that the mailbox does not exist at
                // this endpoint. This is final.
                if (ex.Message.ToLower().Contains("email address can't be found"))
                {
                    reason = "Microsoft autodiscover service did not find the mailbox.";
                    LoggingHelper.Log(
                        $"Autodiscover exception: User account {userName} : {reason}. {ex.Message}",
                            TraceEventType.Warning, 0);
                    noRetry = true;
                    return null;
                }

                if (ex.Message.ToLower().Contains("the remote name could not be resolved"))
                {
                    reason = "Microsoft autodiscover service redirect could not be resolved.";
                    LoggingHelper.Log(
                        $"Autodiscover exception: User account {userName} : {reason}. {ex.Message}",
                            TraceEventType.Warning, 0);
                    noRetry = true;
                    return null;
                }

                // A closed connection is treated as final, so no further attempt is made at this
                // address.
                if (ex.Message.ToLower().Contains("underlying connection was closed"))
                {
                    reason = "Microsoft autodiscover service underlying connection was closed.";
                    LoggingHelper.Log(
                        $"Autodiscover exception: User account {userName} : {reason}. {ex.Message}",
                            TraceEventType.Warning, 0);
                    noRetry = true;
                    return null;
                }
                
                // Any other exception is treated as final. Its message is kept so the user still
                // sees the underlying cause.
                reason = "Microsoft autodiscover service returned an exception. {" + ex.Message + ")";
                LoggingHelper.Log(
                    $"Autodiscover exception: User account {userName} : {ex.Message}. ",
                        TraceEventType.Warning, 0);

                noRetry = true;
                return null;
            }
        } 
    }
}
