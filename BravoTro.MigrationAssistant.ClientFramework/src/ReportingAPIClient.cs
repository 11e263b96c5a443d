/*
 * Sends an Outlook setup report as JSON to a reporting web service and turns the reply into an
 * activation response, making up to two attempts. The public entry point picks the endpoint from
 * application constants and hands off to a private routine that posts, parses and sorts the reply
 * by its type field. A process-wide failure counter is shared by all calls. It grows on failed
 * attempts, is reset when a later reply gets through, and limits error logging to the first of
 * every thirty failures or to a changed failure message.
 */
using System;
using CV.GLL.Common;
using System.Diagnostics;
using BravoTro.MigrationAssistant.ReportingAPI;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Common.Constants;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public class ReportingAPIClient
    {
        /// <summary>
        /// Counts failed attempts across all calls since the last reply that got through; reset to
        /// zero only when a reply of type error or SkoaActivationResponse arrives.
        /// </summary>
        private static volatile int failedWebServiceCalls = 0;
        /// <summary>
        /// Holds the last logged failure text, so a different failure is logged even when the
        /// counter is not at 1, 31, 61 and so on.
        /// </summary>
        private static string lastWebServiceFailureMessage = "";

        static public SkoaActivationResponse PostOutlookSetupReportAndReceiveAuthorization(OutlookSetupReport outlookSetupReport)
        {
            string endpoint = ApplicationConstants.ZentaFenAPIEndPoints.PostSKOAActivation;
            return CallWebService(outlookSetupReport, endpoint);
        }

        static private SkoaActivationResponse CallWebService(OutlookSetupReport request, string WebServiceEndPoint)
        {
            System.DateTime start = System.DateTime.UtcNow;
            // Replaced by the caught exception on each failed attempt, so the final throw rethrows
            // the second attempt's exception.
            Exception generalException = new Exception("Uknown CallWebService Exception");

            // Two attempts. Any exception, including those thrown on purpose below, falls into the
            // catch and leads to the second attempt.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    var json = request.ToJson();
                    OutlookSetupReport outlookSetupReportRoundTrip = json.FromJson<OutlookSetupReport>();
                    string result = BravoTro.MigrationAssistant.Helpers.PostJsonHelper.CallPostMethod(json, WebServiceEndPoint);

                    SkoaActivationResponse response = result.FromJson<SkoaActivationResponse>();
                    // An empty type means the reply did not parse into the expected shape.
                    if (string.IsNullOrEmpty(response.type))
                    {
                        failedWebServiceCalls++;
                        Exception newEx = new Exception(string.Format("The web service at {0} returned unserializable result: {1} (Failed calls: {2})", WebServiceEndPoint, result, failedWebServiceCalls));
                        // With the counter at 1, 31 or 61 the failure is logged. The catch below
                        // increments the counter again for this same attempt, so 0 becomes 2.
                        if ((failedWebServiceCalls % 30) == (0 + 1) || result != lastWebServiceFailureMessage)
                        {
                            ClientAppLogging.Log("Exceptionin ReportingAPIClient.CallWebService", TraceEventType.Error, LoggingEvents.ReportingAPI_CallWebServiceGeneralException);
                            lastWebServiceFailureMessage = result;
                        }

                        throw newEx;
                    }
                    else if (string.Equals(response.type, "error", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (failedWebServiceCalls > 0)
                        {
                            ClientAppLogging.Log(String.Format("The web service at {0} got through and returned error status: '{1}' message: '{2}' after previous {3} failures", WebServiceEndPoint, response.status, response.message, failedWebServiceCalls), TraceEventType.Verbose, LoggingEvents.None);
                            failedWebServiceCalls = 0;
                        }
                        // An error reply is returned to the caller marked BAD_REQUEST rather than
                        // thrown, so it is not retried.
                        response.result = SkoaActivationErrorCode.BAD_REQUEST;
                    }
                    else if (!string.Equals(response.type, "SkoaActivationResponse", StringComparison.InvariantCultureIgnoreCase))
                    {
                        failedWebServiceCalls++;
                        Exception newEx = new Exception(string.Format("The web service at {0} returned non-recognized response type: '{1}' message: '{2}' (Failed calls: {3})", WebServiceEndPoint, response.type, response.message, failedWebServiceCalls));
                        if ((failedWebServiceCalls % 30) == (0 + 1) || response.message != lastWebServiceFailureMessage)
                        {
                            ClientAppLogging.Log("Exceptionin ReportingAPIClient.CallWebService", TraceEventType.Error, LoggingEvents.ReportingAPI_CallWebServiceGeneralException);
                            lastWebServiceFailureMessage = response.message;
                        }

                        throw newEx;
                    }
                    else if (failedWebServiceCalls > 0)
                    {
                        // Success after earlier failures is logged once at verbose level and
                        // clears the counter.
                        ClientAppLogging.Log(String.Format("The web service at {0} succeeded after previous {1} failures", WebServiceEndPoint, failedWebServiceCalls), TraceEventType.Verbose, LoggingEvents.None);
                        failedWebServiceCalls = 0;
                    }

                    return response;
                }
                catch (Exception ex)
                {
                    string reason = "An exception " + ex.Message;

                    failedWebServiceCalls++;
                    var elapsed = System.DateTime.UtcNow.Subtract(start);
                    // Only every thirtieth failure is logged here; other failures are counted
                    // silently.
                    if ((failedWebServiceCalls % 30) == (0 + 1))
                    {
                        // Maps exception text to a short reason. The first matching phrase wins,
                        // so order matters; with no match the reason stays the exception message.
                        if (ex.ToString().Contains("forcibly closed"))
                            reason = "connection was forcibly closed.";
                        else if (ex.ToString().Contains("closed unexpectedly"))
                            reason = "connection was closed unexpectedly.";
                        else if (ex.ToString().Contains("underlying connection was closed"))
                            reason = "underlying connection was closed.";
                        else if (ex.ToString().Contains("failed to respond"))
                            reason = "server failed to respond.";
                        else if (ex.ToString().Contains("remote name could not be resolved"))
                            reason = "address could not be resolved.";
                        else if (ex.ToString().Contains("timed out"))
                            reason = "connection timed out.";
                        else if (ex.ToString().Contains("(503)") || ex.ToString().Contains("Server Unavailable"))
                            reason = "server is unavailable (503).";

                        // Elapsed time is measured from the first attempt and shown in seconds, so
                        // 2500 ms prints as 2.500.
                        ClientAppLogging.Log(string.Format("Web Service Request to {0} has failed after {1:0.000} seconds because the {2}. (Failed calls: {3})", WebServiceEndPoint, elapsed.TotalMilliseconds / 1000, reason, failedWebServiceCalls), TraceEventType.Error, LoggingEvents.ReportingAPI_CallWebServiceHandledException);
                    }

                    generalException = ex;
                }
            }

            // Reached only after both attempts have failed.
            throw generalException;
        }
    }
}
