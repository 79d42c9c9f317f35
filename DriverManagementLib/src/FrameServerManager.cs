/*
 * Stops the Windows camera frame server services, FrameServerMonitor first and FrameServer second,
 * waiting up to five seconds for each state change. A service absent from the system is reported
 * as information and leaves the result alone; any other error makes the result Failure, but the
 * loop still goes on to the next service. When a stop failed and FrameServerMonitor had been
 * running, the monitor is started again while FrameServer is not stopped.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;

namespace DriverManagementLib
{
    public class FrameServerManager : ManagerBase
    {

        /// <summary>
        /// Win32 code carried by the inner Win32Exception when the named service is not installed.
        /// </summary>
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        /// <summary>
        /// Order matters: the monitor is stopped before FrameServer, and the restart logic below
        /// treats index 0 as the monitor and index 1 as FrameServer.
        /// </summary>
        private static readonly string[] SERVICENAMES = new string[] { "FrameServerMonitor", "FrameServer" };
        private static readonly TimeSpan STOPTIMEOUT = TimeSpan.FromSeconds(5);

        public OperationResult Stop()
        {
            OperationResult summary = OperationResult.Success;
            bool frameServerMonitorNeedsRestart = false;

            foreach (var serviceName in SERVICENAMES)
            {
                try
                {
                    using (var controller = new ServiceController(serviceName))
                    {
                        if (controller.Status != ServiceControllerStatus.Stopped)
                        {
                            OnActionReport(new ActionReport(ActionType.Info, $"Stopping {serviceName}..."));
                            //if it is about to start, wait until it is started 
                            if (controller.Status == ServiceControllerStatus.StartPending)
                            {
                                // A starting service is first let reach Running; a timeout throws
                                // and ends in the general catch as Failure.
                                controller.WaitForStatus(ServiceControllerStatus.Running, STOPTIMEOUT);
                            }
                            //normally, frameservermonitor is defined as an independent subservice of FrameServer.
                            //But in some x86 1809 systems FrameServerMonitor is defined under FrameServer.
                            //Check if we got this variant persists in FrameServerMonitor service claiming dependency from FrameServer.
                            //We can restore it but then we must address this case in particular by restarting it after all stop jobs are done.
                            frameServerMonitorNeedsRestart |= serviceName == SERVICENAMES[0];
                            // A service already stopping gets no further Stop call and is only
                            // waited for.
                            if (controller.Status != ServiceControllerStatus.StopPending)
                            {
                                controller.Stop();
                            }
                            // Throws a timeout exception after five seconds, which makes the
                            // result Failure.
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, STOPTIMEOUT);
                        }
                        // Also reported for a service that was already stopped.
                        OnActionReport(new ActionReport(ActionType.Info, $"{serviceName} stopped."));
                    }
                }
                catch (InvalidOperationException ex) when ((ex.InnerException as Win32Exception)?.NativeErrorCode == ERROR_SERVICE_DOES_NOT_EXIST)
                {
                    OnActionReport(new ActionReport(ActionType.Info, $"{serviceName} is not present on this system."));
                }
                catch (Exception ex)
                {
                    OnActionReport(new ActionReport(ActionType.Error, $"Unable to stop {serviceName}! Error: {ex.InnerException?.Message ?? ex.Message}"));
                    summary = OperationResult.Failure;
                }

            }

            // Runs only when some stop failed and the monitor was running when the loop reached
            // it; the flag is set before the stop attempt, so it holds even if the monitor itself
            // stopped.
            if (summary == OperationResult.Failure & frameServerMonitorNeedsRestart)
            {
                try
                {
                    using (var monitorController = new ServiceController(SERVICENAMES[0]))
                    {
                        using (var frameServerController = new ServiceController(SERVICENAMES[1]))
                        {
                            // The monitor is restarted only while FrameServer is not stopped.
                            if (frameServerController.Status != ServiceControllerStatus.Stopped)
                            {
                                if (monitorController.Status == ServiceControllerStatus.StopPending)
                                {
                                    monitorController.WaitForStatus(ServiceControllerStatus.Stopped, STOPTIMEOUT);
                                }
                                if (monitorController.Status == ServiceControllerStatus.Stopped)
                                {
                                    monitorController.Start();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnActionReport(new ActionReport(ActionType.Error, $"Unable to restart {SERVICENAMES[0]}! Error: {ex.Message}"));
                }
            }

            // Failure means at least one present service could not be stopped; a failed restart
            // does not change it.
            return summary;

        }

     
    }
}
