/*
 * Installs, starts, stops and removes a Windows service through the Win32 service control manager
 * and ServiceController. Each step is reported through OnActionReport, and each public method
 * returns an OperationResult and catches exceptions. Install copies the service files under
 * Program Files and registers an auto-start service that points at the copied executable.
 * Uninstall deletes the registration and then clears those files. Start and Stop wait up to 30
 * seconds for the state to settle, and native handles are closed in finally blocks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace DriverManagementLib
{
    public class ServiceManager : ManagerBase
    {

        /// <summary>
        /// Win32 code for a missing service; Stop matches it in the inner Win32Exception, and
        /// Uninstall compares it with the last error from OpenService.
        /// </summary>
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private static readonly string SERVICENAME = "talnotroCameraService";
        private static readonly string SERVICEFILENAME = "talnotroCameraService.exe";
        private static readonly string SERVICEFOLDERNAME = @"talnotro\Service";
        private static readonly string MMHMMFOLDERNAME = "talnotro";
        /// <summary>
        /// Upper bound for each WaitForStatus call; on expiry ServiceController throws a timeout
        /// exception, which Start and Stop turn into Failure.
        /// </summary>
        private static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(30);

        public OperationResult Install(string sourceDirectory)
        {
            var serviceFolder = Path.Combine(FileUtils.GetProgramFilesDirectory(), SERVICEFOLDERNAME);

            // Kept in a local rather than returned directly because the finally block reads it to
            // decide whether the copied files must be removed.
            OperationResult result = OperationResult.Success;
            IntPtr scManager = IntPtr.Zero;
            IntPtr service = IntPtr.Zero;

            try
            {
                OnActionReport(new ActionReport(ActionType.Info, "Checking for service status."));

                scManager = NativeMethods.OpenSCManager(null, null, NativeMethods.SC_MANAGER_ALL_ACCESS);
                if (scManager == IntPtr.Zero)
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Unable to open service control manager. Error: " + Marshal.GetLastWin32Error()));
                    result = OperationResult.Failure;
                    return result;
                }

                service = NativeMethods.OpenService(scManager, SERVICENAME, NativeMethods.SERVICE_ALL_ACCESS);
                // An existing registration counts as success: no files are copied, and with result
                // still Success the finally leaves the installed files alone.
                if (service != IntPtr.Zero)
                {
                    OnActionReport(new ActionReport(ActionType.Info, $"{SERVICENAME} is already installed."));
                    return result;
                }

                // Copies every file in the source folder; as the FileUtils tests show, an empty
                // list throws ArgumentException, which lands in the catch below and triggers
                // cleanup.
                FileUtils.CopyFilesToDirectory(Directory.GetFiles(sourceDirectory), serviceFolder);
                OnActionReport(new ActionReport(ActionType.Info, "Service files copied."));

                // The executable path is quoted so the service control manager does not split it
                // at a space. The null account makes the service run as LocalSystem, and
                // AUTO_START starts it at boot.
                service = NativeMethods.CreateService(scManager, SERVICENAME, SERVICENAME, NativeMethods.SERVICE_ALL_ACCESS,
                    NativeMethods.SERVICE_WIN32_OWN_PROCESS, NativeMethods.SERVICE_AUTO_START, NativeMethods.SERVICE_ERROR_NORMAL,
                    "\"" + Path.Combine(serviceFolder, SERVICEFILENAME) + "\"", null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero)
                {
                    // GetLastWin32Error is read while the message is built, before any other call
                    // can replace the error code.
                    OnActionReport(new ActionReport(ActionType.Error, "Failed to register service. Error: " + Marshal.GetLastWin32Error()));
                    result = OperationResult.Failure;
                    return result;
                }

                OnActionReport(new ActionReport(ActionType.Info, $"{SERVICENAME} registered."));
                return result;
            }
            catch (Exception ex)
            {
                OnActionReport(new ActionReport(ActionType.Error, "Unexpected error: @" + ex.ToString()));
                result = OperationResult.Failure;
                return result;
            }
            finally
            {
                // Zero handles left by an early return are skipped by CloseServiceHandles.
                CloseServiceHandles(service, scManager);
                if (result == OperationResult.Failure)
                {
                    // Runs after any failure, including a failed CreateService or an exception
                    // during copying, so a partial install does not leave files behind.
                    RemoveServiceFiles(serviceFolder);
                }
            }
        }

        public OperationResult Start()
        {
            try
            {
                // Reading Status throws InvalidOperationException if the service is not installed,
                // and the catch below turns that into Failure.
                using (var controller = new ServiceController(SERVICENAME))
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        OnActionReport(new ActionReport(ActionType.Info, $"Starting {SERVICENAME}..."));
                        // A start already in progress is not requested again; the code only waits
                        // for it to finish.
                        if (controller.Status != ServiceControllerStatus.StartPending)
                        {
                            controller.Start();
                        }
                        controller.WaitForStatus(ServiceControllerStatus.Running, TIMEOUT);
                    }
                    OnActionReport(new ActionReport(ActionType.Info, $"{SERVICENAME} started."));
                }
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                OnActionReport(new ActionReport(ActionType.Error, $"Unable to start {SERVICENAME}! Error: {ex.InnerException?.Message ?? ex.Message}"));
                return OperationResult.Failure;
            }
        }

        public OperationResult Stop()
        {
            try
            {
                using (var controller = new ServiceController(SERVICENAME))
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        OnActionReport(new ActionReport(ActionType.Info, $"Stopping {SERVICENAME}..."));
                        //if it is about to start, wait until it is started
                        if (controller.Status == ServiceControllerStatus.StartPending)
                        {
                            controller.WaitForStatus(ServiceControllerStatus.Running, TIMEOUT);
                        }
                        // A stop already in progress is not requested again; both paths then wait
                        // up to TIMEOUT for Stopped.
                        if (controller.Status != ServiceControllerStatus.StopPending)
                        {
                            controller.Stop();
                        }
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TIMEOUT);
                    }
                    OnActionReport(new ActionReport(ActionType.Info, $"{SERVICENAME} stopped."));
                }
                return OperationResult.Success;
            }
            catch (InvalidOperationException ex) when ((ex.InnerException as Win32Exception)?.NativeErrorCode == ERROR_SERVICE_DOES_NOT_EXIST)
            {
                OnActionReport(new ActionReport(ActionType.Info, $"{SERVICENAME} is not present on this system."));
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                OnActionReport(new ActionReport(ActionType.Error, $"Unable to stop {SERVICENAME}! Error: {ex.InnerException?.Message ?? ex.Message}"));
                return OperationResult.Failure;
            }
        }

        public OperationResult Uninstall()
        {
            var serviceFolder = Path.Combine(FileUtils.GetProgramFilesDirectory(), SERVICEFOLDERNAME);

            IntPtr scManager = IntPtr.Zero;
            IntPtr service = IntPtr.Zero;

            try
            {
                OnActionReport(new ActionReport(ActionType.Info, $"Removing {SERVICENAME}..."));

                scManager = NativeMethods.OpenSCManager(null, null, NativeMethods.SC_MANAGER_ALL_ACCESS);
                if (scManager == IntPtr.Zero)
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Unable to open service control manager. Error: " + Marshal.GetLastWin32Error()));
                    return OperationResult.Failure;
                }

                service = NativeMethods.OpenService(scManager, SERVICENAME, NativeMethods.SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    // The error is saved once because it is both compared and reported.
                    int error = Marshal.GetLastWin32Error();
                    if (error == ERROR_SERVICE_DOES_NOT_EXIST)
                    {
                        OnActionReport(new ActionReport(ActionType.Info, $"{SERVICENAME} is not present on this system."));
                        return OperationResult.Success;
                    }
                    OnActionReport(new ActionReport(ActionType.Error, "Unable to open service. Error: " + error));
                    return OperationResult.Failure;
                }

                // DeleteService only marks the service for deletion; the service control manager
                // removes it once its open handles are closed, which the finally does.
                if (!NativeMethods.DeleteService(service))
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Failed to delete service. Error: " + Marshal.GetLastWin32Error()));
                    return OperationResult.Failure;
                }

                OnActionReport(new ActionReport(ActionType.Info, $"{SERVICENAME} removed."));
                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                OnActionReport(new ActionReport(ActionType.Error, "Unexpected error: @" + ex.ToString()));
                return OperationResult.Failure;
            }
            finally
            {
                CloseServiceHandles(service, scManager);
                // Runs on every path, including failures and a service that was never present;
                // RemoveServiceFiles swallows its own errors, so cleanup does not change the
                // result.
                RemoveServiceFiles(serviceFolder);
            }
        }

        /// <summary>
        /// The service handle is passed before the manager handle, so they close in that order; a
        /// zero entry means that handle was never opened.
        /// </summary>
        private static void CloseServiceHandles(params IntPtr[] handles)
        {
            foreach (var handle in handles)
            {
                if (handle != IntPtr.Zero)
                {
                    NativeMethods.CloseServiceHandle(handle);
                }
            }
        }

        /// <summary>
        /// Clears the service folder, then removes the shared parent folder only if nothing is left
        /// under it, so other subfolders with files survive. A missing folder throws
        /// DirectoryNotFoundException, as the FileUtils tests show, and the catch absorbs it.
        /// </summary>
        private static void RemoveServiceFiles(string serviceFolder)
        {
            try
            {
                FileUtils.RemoveAllFilesFromDirectory(serviceFolder);
                FileUtils.RemoveFolderIfEmpty(Path.Combine(FileUtils.GetProgramFilesDirectory(), MMHMMFOLDERNAME));
            }
            catch
            {
                //we dont report this
            }
        }
    }
}
