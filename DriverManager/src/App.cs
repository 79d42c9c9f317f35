/*
 * Installs, uninstalls or updates a camera driver and a service, as chosen by command-line
 * options, and shows progress in a window unless the UI is turned off. Startup builds the three
 * managers and the window and routes every manager's progress event into both the log and the
 * window's list. It then parses the arguments; a valid parse stores paths and flags in fields and
 * starts the chosen chain of operations on a worker thread. When the chain ends, the process
 * either exits with code 0 or 1 or enables the window's close button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CommandLine;
using NLog;
using NLog.Config;
using NLog.Targets;
using DriverManagementLib;
using System.Threading.Tasks;

namespace DriverManager
{
    public partial class App : Application
    {
        /// <summary>
        /// Taken from the parsed options in RunApplication, which sets them before any operation
        /// task is started.
        /// </summary>
        String serviceFolder;
        String cameraFolder;
        String infoPath;
        String catPath;
        String servicePath;
        MainWindow mainWindow;
        /// <summary>
        /// Created in Application_Startup and then called from the worker thread that RunTaskAsync
        /// starts.
        /// </summary>
        DriverManagementLib.DriverManager driverManager;
        DriverManagementLib.ServiceManager serviceManager;
        FrameServerManager frameServerManager;

        /// <summary>
        /// Becomes true only when the certificate option is exactly "self-signed"; any other value,
        /// or none, keeps false, and the flag is passed to the driver install.
        /// </summary>
        Boolean useSelfSigned = false;
        /// <summary>
        /// Read when the task ends, to choose between exiting the process and waiting for the user
        /// to close the window.
        /// </summary>
        Boolean hasUI;

        private readonly static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaces the whole NLog configuration with one file target; ${shortdate} in the file
        /// name gives one file per day in the given folder, and only Info through Fatal messages
        /// are written.
        /// </summary>
        private static void ConfigureNLog(string customLogPath)
        {
            var config = new LoggingConfiguration();
            var fileTarget = new FileTarget("logfile")
            {
                FileName = System.IO.Path.Combine(customLogPath, "driver-manager-${shortdate}.log"),
                Layout = "${longdate} | ${level:uppercase=true} | ${message}"
            };
            config.AddTarget(fileTarget);
            config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, fileTarget);
            LogManager.Configuration = config;
        }


        /// <summary>
        /// The managers and the window exist and are subscribed before parsing, so progress from
        /// any operation already has a place to go; the window is only shown later, and only if the
        /// UI is enabled.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Initialize DriverManager, ServiceManager, and MainWindow
            driverManager = new DriverManagementLib.DriverManager();
            serviceManager = new DriverManagementLib.ServiceManager();
            frameServerManager = new FrameServerManager();
            mainWindow = new MainWindow();
            // Subscribe to ProgressReport events
            driverManager.ProgressReport += Manager_ProgressReport;
            serviceManager.ProgressReport += Manager_ProgressReport;
            frameServerManager.ProgressReport += Manager_ProgressReport;

            // On a failed parse, such as a missing required option, HandleParseError ends the
            // process with code 1.
            Parser.Default.ParseArguments<CommandLineOptions>(e.Args)
                .WithParsed(opts => RunApplication(opts))
                .WithNotParsed(HandleParseError);
        }

        /// <summary>
        /// Raised by the managers on the worker thread; Info entries are logged as info and every
        /// other action type as an error, and each entry is also added to the window's list whether
        /// or not the window is shown.
        /// </summary>
        private void Manager_ProgressReport(object sender, ActionReportEventArgs e)
        {
            if (e.Args.ActionType == ActionType.Info)
            {
                logger.Info(e.Args.ActionDescription);
            }
            else
            {
                logger.Error(e.Args.ActionDescription);
            }

            // Marshals onto the window's UI thread, because the event arrives from a background
            // thread and the report list belongs to the window.
            mainWindow.Dispatcher.Invoke(() =>
            {
                mainWindow.AddActionReport(e.Args);
            });

        }
        private void RunApplication(CommandLineOptions opts)
        {
            // Set the custom log folder from the parsed options
            if (!string.IsNullOrEmpty(opts.Log))
            {
                ConfigureNLog(opts.Log);
            }

            // Start logging after the logger has been configured
            logger.Info("DriverManager startup.");

            serviceFolder = opts.ServiceSource;
            cameraFolder = opts.CameraSource;
            infoPath = System.IO.Path.Combine(opts.CameraSource, "talnotroCameraDriver.inf");
            catPath = System.IO.Path.Combine(opts.CameraSource, "mmhmmcameradriver.cat");
            servicePath = System.IO.Path.Combine(opts.ServiceSource, "talnotroCameraService.exe");

            logger.Info($"Mode: {opts.Mode}, UI: {opts.Ui}, Certificate: {opts.Certificate}");

            // Handle UI visibility
            if (opts.Ui.ToLower() == "no")
            {
                hasUI = false;
                logger.Info("UI disabled, exiting after processing.");
            }
            else
            {
                hasUI = true;
                mainWindow.Show();
            }

            if (opts.Certificate != null && opts.Certificate == "self-signed")
            {
                useSelfSigned = true;
            }

            // Each mode runs in the background; in chains joined with &&, ReloadMediaSource runs
            // only if the first step returns true. Example: in "install-all", if the service fails
            // to start, InstallAll returns false, the frame server is not stopped and the result
            // is false.
            switch (opts.Mode.ToLower())
            {
                case "install-driver":
                    RunTaskAsync(() => InstallDriver() && ReloadMediaSource());

                    break;

                case "uninstall-driver":
                    RunTaskAsync(() => UninstallDriver());
                    break;

                case "install-service":
                    RunTaskAsync(() => InstallService());
                    break;

                case "uninstall-service":
                    RunTaskAsync(() => UninstallService());
                    break;

                case "install-all":
                    RunTaskAsync(() => InstallAll() && ReloadMediaSource());
                    break;

                case "uninstall-all":
                    RunTaskAsync(() => UninstallAll());
                    break;

                case "update-driver":
                    RunTaskAsync(() => UpdateDriver() && ReloadMediaSource());
                    break;

                case "update-all":
                    RunTaskAsync(() => UpdateAll() && ReloadMediaSource());
                    break;

                // An unknown mode ends the process with code 1 before any task starts, even if the
                // window is already shown.
                default:
                    logger.Error("Invalid mode specified.");
                    Environment.Exit(1);
                    break;
            }
        }

        /// <summary>
        /// Logs each parse error and exits with code 1, so nothing is installed and no window is
        /// shown.
        /// </summary>
        private void HandleParseError(IEnumerable<Error> errs)
        {
            logger.Error("Error parsing command-line arguments.");

            foreach (var error in errs)
            {
                logger.Error($"{error}");
            }

            Environment.Exit(1);
        }

        /// <summary>
        /// Runs the chain on a thread-pool thread so the UI thread stays free to show progress; the
        /// boolean result becomes either the window's result message or the exit code (true gives
        /// 0, false gives 1).
        /// </summary>
        private void RunTaskAsync(Func<bool> taskFunc)
        {
            Task.Run(() =>
            {
                var result = taskFunc();
                if (hasUI)
                {
                    mainWindow.EnableCloseButton(result);
                }
                else
                {
                    // Exit immediately if no UI
                    Environment.Exit(result ? 0 : 1);
                }
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            logger.Info("Application exiting.");
            base.OnExit(e);
        }

        /// <summary>
        /// Returns false only when Install reports Failure; the results of DisableDevice and
        /// EnableDevice are not checked, so after a successful install this returns true.
        /// </summary>
        private Boolean InstallDriver()
        {
            logger.Info("Installing driver...");

            var op = driverManager.Install(cameraFolder, useSelfSigned);
            if (op == OperationResult.Failure)
            {
                logger.Error("Driver installation failed.");
                return false;
            }

            driverManager.DisableDevice();
            driverManager.EnableDevice();

            logger.Info("Installing driver done.");
            return true;
        }

        /// <summary>
        /// Stops the frame server; per the logged message, the old media source otherwise stays
        /// loaded. A failure is only logged and the method returns true in every case, so it never
        /// fails the mode it is chained to.
        /// </summary>
        private Boolean ReloadMediaSource()
        {
            var op = frameServerManager.Stop();
            if (op == OperationResult.Failure)
            {
                logger.Error("Could not stop the Frame Server. The previous media source stays loaded until the Frame Server restarts or the machine reboots.");
            }
            return true;
        }

        private Boolean UninstallDriver()
        {
            logger.Info("Uninstalling driver...");

            var op = driverManager.Uninstall();
            if (op == OperationResult.Failure)
            {
                logger.Error("Driver uninstallation failed.");
                return false;
            }

            logger.Info("Uninstalling driver done.");
            return true;
        }

        /// <summary>
        /// Both Install and Start must succeed; a failure at either step logs the same message and
        /// returns false.
        /// </summary>
        private Boolean InstallService()
        {
            logger.Info("Installing service...");

            var op = serviceManager.Install(serviceFolder);
            if (op == OperationResult.Failure)
            {
                logger.Error("Service installation failed.");
                return false;
            }

            op = serviceManager.Start();
            if (op == OperationResult.Failure)
            {
                logger.Error("Service installation failed.");
                return false;
            }

            logger.Info("Installing service done.");
            return true;

        }

        private Boolean UninstallService()
        {
            logger.Info("Uninstalling service...");

            // The Stop result is ignored; only the result of Uninstall decides whether this
            // returns false.
            serviceManager.Stop();
            var op = serviceManager.Uninstall();
            if (op == OperationResult.Failure)
            {
                logger.Error("Service uninstallation failed.");
                return false;
            }

            logger.Info("Uninstalling service done.");
            return true;
        }

        /// <summary>
        /// Stops at the first failure, so if the driver install fails the service step is never
        /// attempted.
        /// </summary>
        private Boolean InstallAll()
        {
            logger.Info("Installing all components...");

            if (!InstallDriver())
            {
                return false;
            }

            if (!InstallService())
            {
                return false;
            }

            logger.Info("Installing all components done.");
            return true;
        }

        /// <summary>
        /// Same short-circuit: if the driver uninstall fails, the service is not uninstalled and
        /// false is returned.
        /// </summary>
        private Boolean UninstallAll()
        {
            logger.Info("Uninstalling all components...");

            if (!UninstallDriver())
            {
                return false;
            }

            if (!UninstallService())
            {
                return false;
            }

            logger.Info("Uninstalling all components done.");
            return true;
        }

        /// <summary>
        /// The uninstall result is ignored, so the reinstall runs even if uninstalling fails; only
        /// InstallDriver decides the result.
        /// </summary>
        private Boolean UpdateDriver()
        {
            logger.Info("Updating driver...");

            UninstallDriver();
            if (!InstallDriver())
            {
                return false;
            }

            logger.Info("Finished updating driver.");
            return true;
        }

        /// <summary>
        /// UninstallAll's result is ignored in the same way, and only a failed InstallAll makes
        /// this return false.
        /// </summary>
        private Boolean UpdateAll()
        {
            logger.Info("Updating service and driver...");

            UninstallAll();
            if (!InstallAll())
            {
                return false;
            }

            logger.Info("Finished updating service and driver.");
            return true;
        }
    }

    /// <summary>
    /// Options bound by CommandLineParser; mode, ui and both source folders are required, so a run
    /// without any of them ends in HandleParseError. Values stay raw strings and are read in
    /// RunApplication.
    /// </summary>
    class CommandLineOptions
    {
        [Option('c', "cameraSource", Required = true, HelpText = "Source directory where camera driver files are stored.")]
        public String CameraSource { get; set; }

        [Option('s', "serviceSource", Required = true, HelpText = "Source directory where service files are stored.")]
        public String ServiceSource { get; set; }

        [Option('m', "mode", Required = true, HelpText = "Mode of the application: install-driver, uninstall-driver, install-service, uninstall-service, install-all, uninstall-all, update-driver, update-all")]
        public String Mode { get; set; }

        [Option('l', "log", Required = false, HelpText = "Path to the folder where log will be written.")]
        public String Log { get; set; }

        [Option('u', "ui", Required = true, HelpText = "UI visibility: yes or no.")]
        public String Ui { get; set; }

        [Option('e', "certificate", Required = false, HelpText = "Certificate type: self-signed or trusted.")]
        public String Certificate { get; set; }
    }
}
