/*
 * Starts, stops and restarts Windows services by name through ServiceController, waiting for each
 * state change up to a caller-given timeout in milliseconds. Exceptions such as an unknown service
 * name, a request that does not fit the current state, or a wait that times out are logged as
 * errors with per-method event ids and not rethrown. Callers therefore learn about failures only
 * through StopService's return value or the log.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class ServiceHelper
    {
        /// <summary>
        /// Start throws when the service is already running, and that case is logged as an error
        /// just like a real failure.
        /// </summary>
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                LoggingHelper.Log("Starting Service: " + serviceName, TraceEventType.Verbose);
                service.Start();
                // WaitForStatus throws when Running is not reached in time, so a slow start is
                // also logged as an error.
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Exception Starting Service: " + serviceName, ex, TraceEventType.Error, 1000001);
            }
        }

        /// <summary>
        /// Returns true only when the service was running, or was starting and then ran, and it
        /// reached Stopped within the timeout. A stopped service, an unknown name or a timeout
        /// gives false.
        /// </summary>
        public static bool StopService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                if (service != null && service.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StartPending))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    // wait for the service to fully start before trying to stop it
                    LoggingHelper.Log("Waiting for Service to start so we can stop it: " + serviceName, TraceEventType.Verbose);
                    // Without this wait, a service still starting would fail the Running check
                    // below, and the method would return false without stopping it.
                    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
                }
                if (service != null && service.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    LoggingHelper.Log("Stopping Service: " + serviceName, TraceEventType.Verbose);
                    service.Stop();
                    // Each wait gets the full timeout, so a service that was still starting can
                    // take up to twice timeoutMilliseconds here.
                    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                    LoggingHelper.Log("Service: " + serviceName + " status: " + service.Status.ToString(), TraceEventType.Verbose);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Exception Stopping Service: " + serviceName, ex, TraceEventType.Error, 1000002);
            }

            return false;
        }

        public static void RestartServiceIfRunning(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // A stopped, paused or pending service is left alone and only logged.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    LoggingHelper.Log("Stopping Service: " + serviceName, TraceEventType.Verbose);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    // The start gets a fresh timeout, so a full restart can take up to twice
                    // timeoutMilliseconds.
                    timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    LoggingHelper.Log("Starting Service: " + serviceName, TraceEventType.Verbose);
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                else
                {
                    LoggingHelper.Log("Service: " + serviceName + " is not running", TraceEventType.Verbose);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Exception Restarting Service: " + serviceName, ex, TraceEventType.Error, 1000003);
            }
        }
    }
}
