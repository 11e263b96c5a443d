using System;

namespace GALLANIX.Common.Types.Constants
{
    /// <summary>
    /// Callers are expected to compare these texts against lowercased error messages with a
    /// contains test; the arrays are readonly references but their elements can still be changed.
    /// </summary>
    public class ErrorConstants
    {
        // The number of retries for common Microsoft PowerShell errors

        // For background: PowerShell tries to create 4 DC sessions in parallel. This is slightly faster than doing them serially. 
        // On cloud network, a number of environmental failures can occur, including timeouts, requests too frequent, connection exceptions. 
        // Worse yet, a certain percentage of AD connections fail, so it's a coin flip on if you can even get a AD connection up. 
        // And remember AD connections are pooled, meaning there are multiple for each worker.  So a worker needs to keep trying (5 times) 
        // for 20+ minutes to get a non-exceptional connection pool complete to be able to generate the accounts for each customer. 
        // Since our worker role reboot life cycle is in the 4 hour range, the worker is going to be constantly failing.

        /// <summary>
        /// This is the number of retries to attempt on some common Microsoft PowerShell errors.
        /// for example:
        /// "request is too frequent","Please wait for few minutes and retry again","generic sql error","System pool budget exceeded on thumbprint len=40"
        /// </summary>
        public static readonly int StupidMicrosoftErrorsRetries = 10;
        /// <summary>
        /// Every entry is lowercased at load so matching should lowercase the message first. One
        /// entry appears twice, which is harmless for contains checks.
        /// </summary>
        public static readonly string[] StupidMicrosoftErrors = new string[]
        {
            "request is too frequent".ToLower(),
            "Please wait for few minutes and retry again".ToLower(),
            "generic sql error".ToLower(),
            "has exceeded the budget to create runspace".ToLower(),
            "Fail to create a runspace because you have exceeded the maximum number of connections allowed".ToLower(),
            "Fail to create runspace because you have exceeded your budget to create runspace".ToLower(),
            "State of runspace is not valid for this operation".ToLower(),
            "the server has reached the maximum number of connections allowed for organization".ToLower(),
            "winrm client received an http status code of 555".ToLower(),
            "service has encountered an error processing your request. please try again. error code 40143".ToLower(),
            "FailureCategory=LiveID-LiveServerUnreachable".ToLower(),
            "The WinRM client cannot process the request because the server name cannot be resolved".ToLower(),
            "An error caused a change in the current set of domain controllers".ToLower(),
            "firewall exception for the WinRM service is enabled and allows access from this computer".ToLower(),
            "The SSL connection cannot be established. Verify that the service on the remote host is properly configured to listen for HTTPS requests".ToLower(),
            "is not available for use at the moment. Please try again".ToLower(),
            "For more information, see the about_Remote_Troubleshooting Help topic".ToLower(),
            "The I/O operation has been aborted because of either a thread exit or an application request".ToLower(),
            "error code indicates a transient error".ToLower(),
            "The token provider was unable to provide a security token while accessing".ToLower(),
            "Close existing shells or raise the quota".ToLower(),
            @"this might be caused by a premature session shutdown".ToLower(),
            "If the problem persists, please contact your Service Bus administrator".ToLower(),
            "50002: Provider Internal Error.TrackingId".ToLower(),
            "No DNS entries exist for host busnamespace.example".ToLower(),
            "Service bus poller timed out after".ToLower(),
            "The token provider was unable to provide a security token while accessing".ToLower(),
            "A connection attempt failed because the connected party did not properly respond after a period of time".ToLower(),
            "System.Data.SqlClient.SqlException: Microsoft Dynamics CRM has experienced an error".ToLower(),
            "The number of maximum allowed connections have been reached or exceeded".ToLower(),
            "There was no endpoint listening at".ToLower(),
            "Please use a new BrokeredMessage instance for the operation".ToLower(),
            "The request channel timed out while waiting for a reply after".ToLower(),
            "The request channel timed out attempting to send after".ToLower(),
            "The server was unable to process the request; please retry the operation".ToLower(),
            "operation did not complete within the allotted timeout".ToLower(),
            "The timeout period elapsed during the post-login phase".ToLower(),
            "Error during communication with Service Bus".ToLower(),
            "This could be due to the service endpoint binding not using the HTTP protocol".ToLower(),
            "be due to an HTTP request context being aborted by the server".ToLower(),
            "Active Directory is unavailable. Try again later".ToLower(),
            "Unable to complete this action. Try again later".ToLower(),
            "The server cannot service this request right now. Try again later".ToLower(),
            "Unable to authenticate your credentials. Make sure that your user name is in the format".ToLower(),
            "The remote name could not be resolved".ToLower(),
            "The session limit for the database is".ToLower(),
            "Uri: https://outlook.office365.com/EWS/Exchange.asmx; There are no public folder servers available".ToLower(),
       };

        // This is the number of times to retry these errors. If they come up three or more times, then "re-image" the worker
        public static readonly int StupidMicrosoftErrorsNeedingReImageRetries = 3;
        /// <summary>
        /// Lowercased like the retry list; these failures point at the worker's local state rather
        /// than the remote service.
        /// </summary>
        public static readonly string[] StupidMicrosoftErrorsNeedingReImage = new string[]
        {
            "no valid module file was found in any module directory".ToLower(),
            "Private key is missing from the specified keystore for thumbprint".ToLower(),
            "The certificate that was used has a trust chain that cannot be verified".ToLower(),
       };

        // For CRM, we can not retry some exception types
        public static readonly string[] NonRetryableCrmExceptions = new string[]
        {
            "contains one or more invalid characters",
            "Cannot insert duplicate key",
            "cannot be updated because it is read-only",
            " Does Not Exist",
            "Cannot update Closed or Cancelled",
            "Creating Entity with an invalid parent",
            "Could not load file or assembly",
            "entity doesn't contain attribute with Name",
            "Unexpected payload type",
            "Expected non-empty Guid",
        };

    }
}
