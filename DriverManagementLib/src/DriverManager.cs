/*
 * Installs, finds, enables, disables and removes a root-enumerated virtual camera device through
 * SetupAPI and CryptoAPI calls wrapped by NativeMethods, and reports each step through
 * OnActionReport. Install copies the package into a Program Files folder, takes the signing
 * certificates from the copied catalog, filters them, adds them to the machine TrustedPublisher
 * store, then creates the device node and binds the INF to it. Device lookups resolve the class
 * from an INF, enumerate that class and act on the first device whose hardware ID list contains
 * HARDWAREID. Enable, disable and uninstall read the INF copied by Install.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace DriverManagementLib
{
    public class DriverManager: ManagerBase
    {

        /// <summary>
        /// Matched as a case-insensitive substring of each device's hardware ID list, so any device
        /// whose list merely contains this text counts as the driver; InstallDriver also writes it
        /// as the only hardware ID of the new device and passes it to
        /// UpdateDriverForPlugAndPlayDevices.
        /// </summary>
        private static readonly string HARDWAREID = @"root\talnotroMediaSource";
        /// <summary>
        /// Name given to the device info element that InstallDriver creates.
        /// </summary>
        private static readonly string DEVICENAME = "talnotroMediaSource";
        /// <summary>
        /// Expected in the source folder handed to Install and, after copying, in the Program Files
        /// driver folder that Uninstall, EnableDevice and DisableDevice read.
        /// </summary>
        private static readonly string INFOFILENAME = "talnotroCameraDriver.inf";
        /// <summary>
        /// Catalog read from the copied folder; Install fails if certificates cannot be extracted
        /// from it.
        /// </summary>
        private static readonly string CATALOGFILENAME = "mmhmmcameradriver.cat";
        /// <summary>
        /// Relative to Program Files; Install copies the package here, and both failure cleanup and
        /// Uninstall delete the files in it.
        /// </summary>
        private static readonly string DRIVERFOLDERNAME = @"talnotro\Camera";
        /// <summary>
        /// Parent of the driver folder; after cleanup it is deleted only if nothing else remains in
        /// it.
        /// </summary>
        private static readonly string MMHMMFOLDERNAME = "talnotro";

        public DriverManager()
        {
        }
        
        #region Public Methods

        /// <summary>
        /// Read-only probe: Exist if a matching device is present, NotExist if none is, Failure if
        /// the INF class or the device list cannot be resolved.
        /// </summary>
        public OperationResult CheckIfInstalled(string infoFilePath)
        {
            return CheckOrRemoveDriver(infoFilePath, false);
        }

        /// <summary>
        /// With useSelfSignedCertificate true every extracted certificate is kept; with false the
        /// first one whose issuer contains the marker text is dropped, and so is any certificate
        /// whose chain cannot be built. Returns Success at once when the device already exists.
        /// </summary>
        public OperationResult Install(string sourceDirectory, bool useSelfSignedCertificate)
        {

            // The source INF serves only the presence check; every later step uses the copies in
            // driverFolder.
            var infPath = Path.Combine(sourceDirectory, INFOFILENAME);
            var driverFolder = Path.Combine(FileUtils.GetProgramFilesDirectory(), DRIVERFOLDERNAME);

            var extractedInf = Path.Combine(driverFolder, INFOFILENAME);
            var extractedCat = Path.Combine(driverFolder, CATALOGFILENAME);

            // Every path assigns result before it returns, because the finally block reads it to
            // decide whether to delete the copied files.
            OperationResult result = OperationResult.Success;

            try 
            {
                // Only NotExist falls through to the full install.
                result = CheckIfInstalled(infPath);

                if(result == OperationResult.Exist)
                {
                    // An existing device counts as success; files and certificates are left
                    // untouched.
                    result = OperationResult.Success;
                    return result;
                }
                else if(result == OperationResult.Failure)
                {
                    return result;
                }
               
                // Copies only the top-level files of sourceDirectory and overwrites earlier
                // copies; an empty folder or a missing file throws, and the catch turns that into
                // Failure.
                FileUtils.CopyFilesToDirectory(Directory.GetFiles(sourceDirectory), driverFolder);

                
                // Reads the catalog from the copied folder, so the copy above must come first.
                if (!ExtractCertificatesFromCatalog(extractedCat, out var certificates))
                {
                    result = OperationResult.Failure;
                    return result;
                }

                if (!useSelfSignedCertificate)
                {
                    // The issuer match is case-sensitive and removes only the first match; any
                    // other certificate with such an issuer stays in the list until the chain
                    // check.
                    var exclusion = certificates.Where(x => x.Issuer.Contains("talnotro")).FirstOrDefault();
                    if (exclusion != null)
                    {
                        OnActionReport(new ActionReport(ActionType.Info, "Self signed certificate is now allowed. Removing."));
                        certificates.Remove(exclusion);
                    }

                    //only certificates that chain to a trusted root are allowed, the catalog holds the intermediates
                    var chain = new X509Chain();
                    // Loads the certificates carried in the catalog as extra material for building
                    // chains.
                    chain.ChainPolicy.ExtraStore.Import(extractedCat);
                    // Revocation status that cannot be determined does not fail a chain; other
                    // chain errors do.
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown | X509VerificationFlags.IgnoreEndRevocationUnknown;
                    // The same chain object is built again for each certificate; a certificate
                    // whose chain cannot be built is removed.
                    certificates.RemoveAll(x => !chain.Build(x));
                   
                }
                

                // Reached with an empty list when the catalog held no matching certificates or
                // when filtering removed all of them.
                if (certificates.Count == 0)
                {
                    OnActionReport(new ActionReport(ActionType.Error, "No valid certificates to continue."));
                    result = OperationResult.Failure;
                    return result;
                }

                // Certificates go into the store before the driver is installed; the first failure
                // ends the install, and the failure cleanup removes only files, so certificates
                // already added stay in the store.
                foreach (var cert in certificates)
                {
                    if(!InstallCertificate(cert))
                    {
                        result = OperationResult.Failure;
                        return result;
                    }
                }

                // Installs from the INF copied into driverFolder; this result decides whether the
                // finally block cleans up.
                result = InstallDriver(extractedInf);

                return result;
                
            }
            catch (Exception ex)
            {
                // Any exception, copy and chain errors included, ends as Failure, with the
                // exception text in the report.
                OnActionReport(new ActionReport(ActionType.Error, "Unexpected error: @" + ex.ToString()));
                result = OperationResult.Failure;
                return result;
            }
            finally
            {
                // Cleanup runs for every Failure, even one that came before the copy; if
                // driverFolder does not exist yet, RemoveAllFilesFromDirectory throws and the
                // empty catch ends the cleanup.
                if(result == OperationResult.Failure)
                {
                    try
                    {
                        FileUtils.RemoveAllFilesFromDirectory(driverFolder);
                        FileUtils.RemoveFolderIfEmpty(Path.Combine(FileUtils.GetProgramFilesDirectory(), MMHMMFOLDERNAME));
                    }
                    catch
                    { 
                        //we dont report this
                    }
                }
            }

        }

        /// <summary>
        /// Removes the first matching device, then legacy OEM INF packages and TrustedPublisher
        /// certificates, and always deletes the copied files. The returned value reflects only the
        /// device removal; the later steps just report.
        /// </summary>
        public OperationResult Uninstall()
        {

            var programFolder = FileUtils.GetProgramFilesDirectory();
            var driverFolder = Path.Combine(programFolder, DRIVERFOLDERNAME);
            var talnotroInstallFolder = Path.Combine(FileUtils.GetProgramFilesDirectory(), MMHMMFOLDERNAME);

            var destInf = Path.Combine(driverFolder, INFOFILENAME);

            try
            {   
                // Resolves the class from the copied INF; if that file is gone this returns
                // Failure, but the legacy and certificate cleanup below still run.
                var result = CheckOrRemoveDriver(destInf, true);

                // An exception from RemoveLegacyOEMS goes to the catch below, which makes the call
                // Failure even when the device was already removed.
                RemoveLegacyOEMS();
                RemoveCertificates();
                return result;
            }
            catch (Exception ex)
            {
                OnActionReport(new ActionReport(ActionType.Error, "Unexpected error: @" + ex.ToString()));
                return OperationResult.Failure;
            }
            finally
            {
                // File cleanup runs on every outcome; its errors, such as a missing folder, are
                // swallowed.
                try
                {
                    FileUtils.RemoveAllFilesFromDirectory(driverFolder);
                    FileUtils.RemoveFolderIfEmpty(talnotroInstallFolder);
                }
                catch
                {
                    //we dont report this
                }
            }

        }

        /// <summary>
        /// Resolves the class from the INF copied by Install; returns NotExist when no matching
        /// device is found.
        /// </summary>
        public OperationResult EnableDevice()
        {
            var programFolder = FileUtils.GetProgramFilesDirectory();
            var driverFolder = Path.Combine(programFolder, DRIVERFOLDERNAME);
            var destInf = Path.Combine(driverFolder, INFOFILENAME);

            return SetDeviceState(destInf, true);
        }

        /// <summary>
        /// Same lookup as EnableDevice, switching the device to the disabled state.
        /// </summary>
        public OperationResult DisableDevice()
        {
            var programFolder = FileUtils.GetProgramFilesDirectory();
            var driverFolder = Path.Combine(programFolder, DRIVERFOLDERNAME);
            var destInf = Path.Combine(driverFolder, INFOFILENAME);

            return SetDeviceState(destInf, false);
        }

        #endregion

        #region DriverInstallation

        /// <summary>
        /// Shared by the presence check and uninstall: resolves the class GUID from the INF, lists
        /// that class's devices and stops at the first one whose hardware IDs match. Returns Exist,
        /// or Success after removal in remove mode; NotExist when enumeration ends without a match;
        /// Failure on setup errors.
        /// </summary>
        private OperationResult CheckOrRemoveDriver(string infoFilePath, bool removeIfExist)
        {

            if(removeIfExist)
                OnActionReport(new ActionReport(ActionType.Info, "Checking for driver status with remove mode."));
            else
                OnActionReport(new ActionReport(ActionType.Info, "Checking for driver status."));

            Guid classGuid;
            // 256 is the capacity passed to the call; only the class GUID is used afterwards.
            var driverClassName = new StringBuilder(256);
            uint requiredSize;

            // Resolve class of driver from INF file.
            if (!NativeMethods.SetupDiGetINFClass(infoFilePath, out classGuid, driverClassName, (uint)driverClassName.Capacity, out requiredSize))
            {
                OnActionReport(new ActionReport(ActionType.Error, "Failed to resolve class from info file."));
                return OperationResult.Failure;
            }

            OnActionReport(new ActionReport(ActionType.Info, "Resolved class name from info file."));

            // Initial download of present devices from current driver class.
            var deviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, 0x00000006);
            // No list exists on a zero handle, so it returns before the try that would destroy
            // one.
            if (deviceInfoSet == IntPtr.Zero)
            {
                OnActionReport(new ActionReport(ActionType.Error, "Failed to resolve device info set."));
                return OperationResult.Failure;
            }

            OnActionReport(new ActionReport(ActionType.Info, "Successfully resolved device info set."));

            try
            {
                // Get the first entry.
                var devInfoData = new NativeMethods.SP_DEVINFO_DATA();
                // cbSize must be set before the enumeration call, or SetupAPI rejects the
                // structure.
                devInfoData.cbSize = Marshal.SizeOf(devInfoData);
                uint deviceIndex = 0;

                // The loop ends when SetupDiEnumDeviceInfo returns false past the last device.
                while (NativeMethods.SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, ref devInfoData))
                {
                    //this driver hwid is root
                    deviceIndex++;
                    // Reset for each device; the property call sets it to the number of bytes it
                    // wrote.
                    requiredSize = 0;

                    // 1024 bytes hold 512 UTF-16 code units; a device whose hardware ID list is
                    // longer makes the property call fail and is skipped.
                    byte[] buf = new byte[1024];

                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfoData, NativeMethods.SPDRP_HARDWAREID, IntPtr.Zero, buf, (uint)buf.Length, out requiredSize))
                    {
                        //note that the string trailed by an extra \0 at the end
                        var id = Encoding.Unicode.GetString(buf, 0, (int)requiredSize-2);
                        // The list is a UTF-16 multi-string and requiredSize counts bytes
                        // including both terminators: for the single 24-character ID written by
                        // InstallDriver it is 52, and dropping 2 bytes leaves 25 characters, the
                        // ID plus one null. Lowercasing both sides makes the match
                        // case-insensitive.
                        if (id.ToLower().Contains(HARDWAREID.ToLower()))
                        {
                            
                            OnActionReport(new ActionReport(ActionType.Info, "Found driver instance."));
                            if (removeIfExist)
                            {

                                OnActionReport(new ActionReport(ActionType.Info, "Attempting to remove driver..."));

                                // Removes the device from the system, not only from the list; only
                                // the first match is removed before the method returns.
                                if (!NativeMethods.SetupDiRemoveDevice(deviceInfoSet, ref devInfoData))
                                {
                                    OnActionReport(new ActionReport(ActionType.Error, "Failed to remove driver instance."));
                                    return OperationResult.Failure;
                                }

                                OnActionReport(new ActionReport(ActionType.Info, "Driver instance removed."));

                                // Broadcast only after a removal has succeeded.
                                PropagateDeviceStackChanged();
                                return OperationResult.Success;
                            }  
                            else
                            {
                                return OperationResult.Exist;
                            }                         
                        }
                    }
                }
            }
            finally
            {
                // Releases the list on every exit, including the returns from inside the loop.
                NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            OnActionReport(new ActionReport(ActionType.Info, "Driver instance not found!"));
            // Also reached when the class has devices but none of them carries the hardware ID.
            return OperationResult.NotExist;
        }

        /// <summary>
        /// Creates a new root device node carrying HARDWAREID and asks Plug and Play to install the
        /// given INF on it. Each call registers one more device node, so the caller checks first
        /// that none exists.
        /// </summary>
        private OperationResult InstallDriver(string infPath)
        {

            // Read driver version information from the DLL
            string driverVersion = FileUtils.GetFileVersion(Path.Combine(Path.GetDirectoryName(infPath), "talnotroCameraDriver.dll"));
            // The version comes from the DLL next to the INF, reads Unknown when it cannot be
            // read, and is only reported.
            OnActionReport(new ActionReport(ActionType.Info, "Starting driver installation... Driver version " + driverVersion));


            // Resolve the class from the INF.
            Guid classGuid;
            var driverClassName = new StringBuilder(256);
            uint requiredSize;

            if (!NativeMethods.SetupDiGetINFClass(infPath, out classGuid, driverClassName, (uint)driverClassName.Capacity, out requiredSize))
            {
                OnActionReport(new ActionReport(ActionType.Error, "Failed to resolve class from info file."));
                return OperationResult.Failure;
            }
            OnActionReport(new ActionReport(ActionType.Info, "Cameras class resolved from info file."));

            // An empty list bound to the INF's class, holding the one device element created
            // below.
            IntPtr deviceInfoSet = NativeMethods.SetupDiCreateDeviceInfoList(ref classGuid, IntPtr.Zero);

            if (deviceInfoSet==IntPtr.Zero)
            {
                OnActionReport(new ActionReport(ActionType.Error, "Unable to create device info list!"));
                return OperationResult.Failure;
            }

            OnActionReport(new ActionReport(ActionType.Info, "Device info list created!"));

            try
            {
               
                // Create the new device node first.
                NativeMethods.SP_DEVINFO_DATA devInfoData = new NativeMethods.SP_DEVINFO_DATA();
                // cbSize is taken from the structure type before the create call fills in the
                // rest.
                devInfoData.cbSize = Marshal.SizeOf(typeof(NativeMethods.SP_DEVINFO_DATA));

                // Creates the element in the list only; the system learns of the device at
                // DIF_REGISTERDEVICE below.
                if (!NativeMethods.SetupDiCreateDeviceInfo(
                            deviceInfoSet, DEVICENAME, ref classGuid,
                            null, IntPtr.Zero,
                            0x00000001, out devInfoData))
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Failed to setup device info."));
                    return OperationResult.Failure;
                }

                // Build a buffer that will hold the hardware ID list.
                byte[] buf = Encoding.Unicode.GetBytes(HARDWAREID + "\0\0");

                // The buffer ends in two nulls, one closing the ID and one closing the
                // multi-string list.
                if (!NativeMethods.SetupDiSetDeviceRegistryProperty(
                            deviceInfoSet, ref devInfoData,
                            NativeMethods.SPDRP_HARDWAREID, buf, (uint)buf.Length))
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Unable to set device registry property!"));
                    return OperationResult.Failure;
                }

                // Notify the system about this device.

                if (!NativeMethods.SetupDiCallClassInstaller(
                            NativeMethods.DIF_REGISTERDEVICE, deviceInfoSet, ref devInfoData))
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Failed to set device class installer!"));
                    return OperationResult.Failure;
                }
                // From here the device exists without a driver, which is why a later failure
                // removes it again.
                OnActionReport(new ActionReport(ActionType.Info, "Driver registered as unknown device."));

                //Attempt to install the driver on top of the unknown device.
                bool rebootRequired = false;
                // INSTALLFLAG_FORCE installs this INF even when another driver ranks better for
                // the ID; INSTALLFLAG_NONINTERACTIVE makes the call fail rather than show UI.
                if (!NativeMethods.UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, HARDWAREID, infPath,
                   NativeMethods.INSTALLFLAG_FORCE | NativeMethods.INSTALLFLAG_NONINTERACTIVE, ref rebootRequired))
                {
                   OnActionReport(new ActionReport(ActionType.Error, "Failed to install driver on top of unknown device."));
                   // Removes the device registered above so a failed install leaves no driverless
                   // device; the result of this removal is not checked.
                   NativeMethods.SetupDiRemoveDevice(deviceInfoSet, ref devInfoData);
                   return OperationResult.Failure;
                }

                // A required reboot is only reported; the result is Success either way.
                OnActionReport(new ActionReport(ActionType.Info, string.Format("Driver installed successfully. Reboot required: {0}", rebootRequired)));
                PropagateDeviceStackChanged();
                return OperationResult.Success;
            }
            finally
            {
                // Destroys the list on every exit after it was created; on success the registered
                // device node stays.
                if(deviceInfoSet != IntPtr.Zero)
                {
                    NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }         
        }

        /// <summary>
        /// Enables or disables the first device of the INF's class whose hardware IDs contain
        /// HARDWAREID, using the same lookup as CheckOrRemoveDriver; returns NotExist when no such
        /// device is found.
        /// </summary>
        private OperationResult SetDeviceState(string infoFilePath, bool enable)
        {
            OnActionReport(new ActionReport(ActionType.Info, string.Format("Setting device state to {0}", enable)));

            Guid classGuid;
            var driverClassName = new StringBuilder(256);
            uint requiredSize;

            // Resolve class of driver from INF file.
            if (!NativeMethods.SetupDiGetINFClass(infoFilePath, out classGuid, driverClassName, (uint)driverClassName.Capacity, out requiredSize))
            {
                OnActionReport(new ActionReport(ActionType.Error, "Failed to resolve class from info file."));
                return OperationResult.Failure;
            }

            OnActionReport(new ActionReport(ActionType.Info, "Resolved class name from info file."));

            // Initial download of present devices from current driver class.
            var deviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, 0x00000006);
            if (deviceInfoSet == IntPtr.Zero)
            {
                OnActionReport(new ActionReport(ActionType.Error, "Failed to resolve device info set."));
                return OperationResult.Failure;
            }

            OnActionReport(new ActionReport(ActionType.Info, "Successfully resolved device info set."));

            try
            {
                // Get the first entry.
                var devInfoData = new NativeMethods.SP_DEVINFO_DATA();
                devInfoData.cbSize = Marshal.SizeOf(devInfoData);
                uint deviceIndex = 0;

                while (NativeMethods.SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, ref devInfoData))
                {
                    deviceIndex++;
                    requiredSize = 0;

                    byte[] buf = new byte[1024];

                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfoData, NativeMethods.SPDRP_HARDWAREID, IntPtr.Zero, buf, (uint)buf.Length, out requiredSize))
                    {
                        // Same byte handling as in CheckOrRemoveDriver: requiredSize less the
                        // final 2-byte null.
                        var id = Encoding.Unicode.GetString(buf, 0, (int)requiredSize-2);
                        if (id.ToLower().Contains(HARDWAREID.ToLower()))
                        {
                            OnActionReport(new ActionReport(ActionType.Info, "Found driver instance."));


                            //enable or disable
                            const uint DICS_ENABLE = 0x00000001;
                            const uint DICS_DISABLE = 0x00000002;
                            const uint DICS_FLAG_GLOBAL = 0x00000001;
                            // enable true selects DICS_ENABLE, false selects DICS_DISABLE.
                            uint state = DICS_ENABLE;
                            if (!enable)
                                state = DICS_DISABLE;


                            // The header's InstallFunction must name DIF_PROPERTYCHANGE, the same
                            // function later passed to SetupDiCallClassInstaller; global scope
                            // applies the change across hardware profiles.
                            var propChangeParams = new NativeMethods.SP_PROPCHANGE_PARAMS()
                            {
                                ClassInstallHeader = new NativeMethods.SP_CLASSINSTALL_HEADER
                                {
                                    cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.SP_CLASSINSTALL_HEADER)),
                                    InstallFunction = NativeMethods.DIF_PROPERTYCHANGE
                                },
                                StateChange = state,
                                Scope = DICS_FLAG_GLOBAL,
                                HwProfile = 0
                            };

                            // Stores the parameters on the device; they take effect only when the
                            // class installer runs next, so this order is required.
                            if (!NativeMethods.SetupDiSetClassInstallParams(deviceInfoSet, ref devInfoData, ref propChangeParams, Marshal.SizeOf(propChangeParams)))
                            {
                                // The error code is read straight after the failed call, before
                                // any other call can replace it.
                                int error = Marshal.GetLastWin32Error();
                                OnActionReport(new ActionReport(ActionType.Error, string.Format("Failed to setup DI set. Error: {0}", error)));
                                return OperationResult.Failure;
                            }

                            if (!NativeMethods.SetupDiCallClassInstaller(NativeMethods.DIF_PROPERTYCHANGE, deviceInfoSet, ref devInfoData))
                            {
                                int error = Marshal.GetLastWin32Error();
                                OnActionReport(new ActionReport(ActionType.Error, string.Format("Failed to execute property change on DI. Error: {0}", error)));
                                return OperationResult.Failure;
                            }

                            OnActionReport(new ActionReport(ActionType.Info, "Device state changed."));
                            // Broadcast only after the state change has succeeded.
                            PropagateDeviceStackChanged();
                            return OperationResult.Success;
                        }
                    }
                }
            }
            finally
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            OnActionReport(new ActionReport(ActionType.Info, "Driver instance not found!"));
            return OperationResult.NotExist;
        }

        /// <summary>
        /// Posts WM_DEVICECHANGE with DBT_DEVNODES_CHANGED so listeners rescan their devices;
        /// BSF_POSTMESSAGE means it does not wait for them, BSF_IGNORECURRENTTASK leaves out this
        /// process, and the return value is not checked.
        /// </summary>
        private void PropagateDeviceStackChanged()
        {
            const int BSF_IGNORECURRENTTASK = 0x00000002;
            const int BSF_POSTMESSAGE = 0x00000010;

            int deviceEventData = 0;

            NativeMethods.BroadcastSystemMessage(
                BSF_IGNORECURRENTTASK | BSF_POSTMESSAGE,
                ref deviceEventData,
                NativeMethods.WM_DEVICECHANGE,
                new IntPtr(NativeMethods.DBT_DEVNODES_CHANGED),
                IntPtr.Zero);
        }

        #endregion

        #region Certificates
        /// <summary>
        /// Returns true once the catalog opens as a store, even with no certificate kept; false
        /// when a catalog handle or the store cannot be obtained.
        /// </summary>
        private bool ExtractCertificatesFromCatalog(string catFilePath, out List<X509Certificate2> extractedCertificates)
        {

            OnActionReport(new ActionReport(ActionType.Info, "Extracting certficates from catalog file..."));

            IntPtr hCatAdmin = IntPtr.Zero;
            IntPtr hCatalogInfo = IntPtr.Zero;
            // Assigned before anything else, so the out list is never null, even on the false
            // returns.
            extractedCertificates = new List<X509Certificate2>();

            try
            {
                // Acquire a Catalog Administrator context
                if (!NativeMethods.CryptCATAdminAcquireContext(out hCatAdmin, IntPtr.Zero, 0))
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Unable to create hCatAdmin reference."));
                    return false;
                }

                OnActionReport(new ActionReport(ActionType.Info, "Aquired hCatAdmin reference."));

                // Add the catalog file to the context
                hCatalogInfo = NativeMethods.CryptCATAdminAddCatalog(hCatAdmin,catFilePath, IntPtr.Zero, 0);
                // The file must parse as a catalog here before it is opened as a plain certificate
                // store below.
                if (hCatalogInfo == IntPtr.Zero)
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Unable to parse catalog file."));
                    return false;
                }

                // Open the catalog as a certificate store
                const int CERT_STORE_PROV_FILENAME = 8;
                // The file-name provider opens the certificates embedded in the catalog's PKCS #7
                // signature as a store.
                IntPtr hCatalogStore = NativeMethods.CertOpenStore(
                    new IntPtr(CERT_STORE_PROV_FILENAME),
                    NativeMethods.PKCS_7_ASN_ENCODING | NativeMethods.X509_ASN_ENCODING,
                    IntPtr.Zero,
                    0,
                    catFilePath);

                if (hCatalogStore == IntPtr.Zero)
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Failed to create temporary certification store from catalog file."));
                    return false;
                }

                OnActionReport(new ActionReport(ActionType.Info, "Opened driver catalog file as store. Attempting to search for talnotro certificate..."));

                // Starting at zero makes the first search begin at the store's first certificate.
                IntPtr pCertContext = IntPtr.Zero;
                while (true)
                {
                    // Passing the previous context continues the enumeration, and
                    // CertFindCertificateInStore frees that previous context itself; zero ends the
                    // loop.
                    pCertContext = NativeMethods.CertFindCertificateInStore(
                        hCatalogStore,
                        NativeMethods.PKCS_7_ASN_ENCODING | NativeMethods.X509_ASN_ENCODING,
                        0,
                        NativeMethods.CERT_FIND_ANY,
                        IntPtr.Zero,
                        pCertContext);

                    if (pCertContext == IntPtr.Zero)
                        break;

                    var sb = new StringBuilder(256);
                    // With flags 0 CertGetNameString returns the subject's display name, which is
                    // the text the filter below compares; a zero return skips the certificate.
                    if (NativeMethods.CertGetNameString(pCertContext, NativeMethods.CERT_NAME_SIMPLE_DISPLAY_TYPE, 0, IntPtr.Zero, sb, sb.Capacity) > 0)
                    {
                        var issuer = sb.ToString();
                        //only allowing talnotro certificates
                        if (!(issuer.Contains("TALNOTRO INC") || issuer.Contains("talnotro")))
                        {
                            // The check is a case-sensitive ordinal match against either literal,
                            // so a name in any other capitalization is skipped.
                            continue;
                        }

                        //Chains are checked in Install, where the certificate type is known.
                        extractedCertificates.Add(new X509Certificate2(pCertContext));

                        OnActionReport(new ActionReport(ActionType.Info, "Extracted certificate: " + issuer));
                    }
                }

                // Clean up the store
                NativeMethods.CertCloseStore(hCatalogStore, 0);

                // The count may be zero; Install decides what to do with an empty list.
                OnActionReport(new ActionReport(ActionType.Info, string.Format("Found {0} certificates.", extractedCertificates.Count)));
                return true;
            }
            finally
            {
                // Release the catalog administrator context
                if (hCatalogInfo != IntPtr.Zero)
                {
                   // The catalog context is released before the admin context it belongs to.
                   NativeMethods.CryptCATAdminReleaseCatalogContext(hCatAdmin, hCatalogInfo, 0);
                }

                if (hCatAdmin != IntPtr.Zero)
                {
                    NativeMethods.CryptCATAdminReleaseContext(hCatAdmin, 0);
                }
            }
        }


        /// <summary>
        /// Adds the certificate to the local machine TrustedPublisher store, which needs write
        /// access to that store; any exception is reported and gives false.
        /// </summary>
        private bool InstallCertificate(X509Certificate2 cert)
        {
            try
            {
                // Open the TrustedPublisher store
                X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // Add the certificate to the TrustedPublisher store
                store.Add(cert);
                store.Close();
                OnActionReport(new ActionReport(ActionType.Info, "Installed certificate: " + cert.Issuer));
                return true;
            }
            catch
            {
                OnActionReport(new ActionReport(ActionType.Error, "Failed to install certificate: " + cert.Issuer));
                return false;
            }

        }

        /// <summary>
        /// Removes every TrustedPublisher certificate whose subject name matches the literal text,
        /// expired ones included since validOnly is false. Returns true whether or not any were
        /// found; only an exception gives false, and Uninstall does not read the result.
        /// </summary>
        private bool RemoveCertificates()
        {
            try
            {
                // Open the TrustedPublisher store
                X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);

                // Find certificates with subject name containing "talnotro"
                X509Certificate2Collection talnotroCerts = store.Certificates.Find(
                    X509FindType.FindBySubjectName,
                    "talnotro inc.",
                    false);


                // Remove all talnotro certificates
                int removedCount = 0;
                foreach (X509Certificate2 cert in talnotroCerts)
                {
                    store.Remove(cert);
                    removedCount++;
                    OnActionReport(new ActionReport(ActionType.Info, "Removed certificate: " + cert.Issuer));
                }

                store.Close();

                if (removedCount > 0)
                {
                    OnActionReport(new ActionReport(ActionType.Info, $"Successfully removed {removedCount} talnotro certificates"));
                    return true;
                }
                else
                {
                    OnActionReport(new ActionReport(ActionType.Info, "No talnotro certificates found to remove"));
                    return true; // Not an error if no certificates found
                }
            }
            catch (Exception ex)
            {
                OnActionReport(new ActionReport(ActionType.Error, "Failed to remove talnotro certificates: " + ex.Message));
                return false;
            }

        }
        #endregion

        /// <summary>
        /// Removes possible duplicated oem*.inf files created by previous versions of this package.
        /// Failing to do it may cause installation/uninstalltion failures.
        /// </summary>
        private void RemoveLegacyOEMS()
        {
            OnActionReport(new ActionReport(ActionType.Info, "Attempting to remove remained driver files..."));

            try
            {
                // Get the Windows directory path
                string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Combine with INF directory
                string infDirectory = Path.Combine(windowsDirectory, "INF");

                // Search pattern for OEM INF files
                string searchPattern = "OEM*.INF";

                // Verify the directory exists
                if (string.IsNullOrEmpty(windowsDirectory))
                {
                    OnActionReport(new ActionReport(ActionType.Error, "Failed to get Windows directory or assemble correct search pattern"));
                    return;
                }

                // Only files directly in the Windows INF folder that match OEM*.INF are examined;
                // subfolders are not searched.
                DirectoryInfo directoryInfo = new DirectoryInfo(infDirectory);
                FileInfo[] oemFiles = directoryInfo.GetFiles(searchPattern);

                if (oemFiles.Length == 0)
                {
                    return;
                }

                // Process each file to check if it's an talnotro driver
                foreach (FileInfo file in oemFiles)
                {
                    string filePath = file.FullName;

                    // Open the INF file
                    NativeMethods.INFCONTEXT context;
                    StringBuilder buffer = new StringBuilder(4096);
                    uint requiredSize;

                    // Files that fail to open in the Windows 4 INF style are skipped.
                    IntPtr infFile = NativeMethods.SetupOpenInfFile(filePath, null, NativeMethods.INF_STYLE_WIN4, out uint errorLine);

                    if (infFile == NativeMethods.INVALID_HANDLE_VALUE)
                    {
                        continue; // Skip to next file if we can't open this one
                    }

                    // Look for the Version section, where Provider might contain our driver info
                    if (NativeMethods.SetupFindFirstLine(infFile, "Version", "Provider", out context))
                    {
                        // Field 1 is the first value after the Provider key in the Version
                        // section.
                        if (NativeMethods.SetupGetStringField(ref context, 1, buffer, buffer.Capacity, out requiredSize))
                        {
                            string providerName = buffer.ToString();

                            // Exact, case-sensitive comparison; only INFs with this provider
                            // string are uninstalled.
                            if (providerName == "talnotro Camera 2.0")
                            {

                                OnActionReport(new ActionReport(ActionType.Info, "Found legacy talnotro driver as: " + filePath + ", attempting to remove..."));

                                bool rebootRequired;
                                // Uninstalls the package behind this OEM INF; a failure is
                                // reported and the scan moves on to the next file.
                                if (NativeMethods.DiUninstallDriver(IntPtr.Zero, filePath,
                                    0, out rebootRequired))
                                {
                                    OnActionReport(new ActionReport(ActionType.Info, "Successfully removed talnotro driver files on: " + filePath + "."));
                                }
                                else
                                {
                                    OnActionReport(new ActionReport(ActionType.Error, "Unable to remove talnotro driver file. Error: " + Marshal.GetLastWin32Error().ToString() + ". However driver device was uninstalled properly."));
                                }

                            }
                        }
                    }

                    // Close the INF file
                    NativeMethods.SetupCloseInfFile(infFile);
                }
            }
            finally
            {
                // Reported on every exit, also when an exception leaves the method for Uninstall's
                // catch.
                OnActionReport(new ActionReport(ActionType.Info, "Clean procedure finished."));
            }

        }
    }
}
