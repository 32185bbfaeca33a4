/*
 * Runs as a setup-time custom action for the DorroRo service. Install rejects machines whose BIOS
 * manufacturer does not contain "obrodor". It then tests TurboGear support against the CPU, using
 * configuration under the setup source's Data folder, and copies the matching XML into common
 * application data. Finally it registers DorroRo.exe as a service: automatic start when TurboGear
 * is supported, on demand otherwise. Commit grants read access on the service's 64-bit registry
 * key, and Uninstall signals and removes the service, then deletes its data and log folders.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using BRIVERIAGamingCenterXMLHelper;
using System.Security.AccessControl;
using System.Security.Principal;
using BriveriaWin32API.ASUSAPI;
using BriveriaWin32API;
using System.ServiceProcess;
using System.Threading;

namespace installer
{
    [RunInstaller(true)]
    public class InstallerClass : Installer
    {
        public InstallerClass()
            : base()
        {
        }

        #region detect briveria computer
        /// <summary>
        /// Compares the SystemManufacturer value case-insensitively by lowering it first. A missing
        /// key or value leaves the result false, and a missing value reads as an empty string.
        /// </summary>
        public static bool IsBRIVERIAMachineByRegistry()
        {
            bool isBriveria = false;
            using (Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine)
            {
                if (localMachine != null)
                {
                    using (Microsoft.Win32.RegistryKey key = localMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                    {
                        if (key != null)
                        {
                            object value = key.GetValue("SystemManufacturer", string.Empty);
                            if (value != null)
                            {
                                isBriveria = value.ToString().ToLower().Contains("obrodor");
                            }
                            key.Close();
                        }
                    }
                    localMachine.Close();
                }
            }
            return isBriveria;
        }
        #endregion

        #region copy installer file
        /// <summary>
        /// Returns true only when the CPU matches and its XML file exists and was copied. Any
        /// exception, including a missing SrcDir parameter, yields false instead of failing the
        /// install.
        /// </summary>
        private bool CheckSupportTurboGear()
        {
            bool isSupportTurboGear = false;
            try
            {
                // Relative paths used later in this process resolve against the folder holding
                // this assembly.
                System.IO.Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                string sourceDirectory = Context.Parameters["SrcDir"];
                if (!string.IsNullOrEmpty(sourceDirectory) && sourceDirectory.Length > 1)
                {
                    // Drops the last character of SrcDir, then appends Data. For example,
                    // "C:\Setup\\" becomes "C:\Setup\" and then "C:\Setup\Data", while "C:\Setup\"
                    // becomes "C:\Setup" and then "C:\Setup\Data".
                    sourceDirectory = sourceDirectory.Substring(0, sourceDirectory.Length - 1);
                    if (sourceDirectory[sourceDirectory.Length - 1] != '\\')
                    {
                        sourceDirectory = sourceDirectory + "\\" + "Data";
                    }
                    else
                    {
                        sourceDirectory = sourceDirectory + "Data";
                    }

                    if (!string.IsNullOrEmpty(sourceDirectory))
                    {
                        BRIVERIATurboGearConfiguration c = new BRIVERIATurboGearConfiguration(sourceDirectory, true);
                        if (c.CPUModelIsMatch())
                        {
                            System.IO.FileInfo info = new FileInfo(c.LoadXMLFilePath);
                            if (info.Exists)
                            {
                                string folderName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\BRIVERIA\\DorroRo\\Data";
                                // Permissions are set only when the folder is created here; an
                                // existing folder keeps its current access rules.
                                if (!Directory.Exists(folderName))
                                {
                                    DirectoryInfo info2 = System.IO.Directory.CreateDirectory(folderName);
                                    DirectorySecurity accessControl = info2.GetAccessControl();
                                    SecurityIdentifier identity = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                                    // Grants Everyone read and execute rights, inherited by files
                                    // and subfolders, so the copied XML is readable.
                                    accessControl.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.ReadAndExecute, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                                    info2.SetAccessControl(accessControl);
                                }
                                // Overwrites any earlier copy with the same file name.
                                System.IO.File.Copy(c.LoadXMLFilePath, folderName + "\\" + info.Name, true);
                                isSupportTurboGear = true;
                            }
                        }

                    }
                }
            }
            catch (Exception ecc)
            {
               
            }
            return isSupportTurboGear;
        }
        #endregion

        #region service control
        /// <summary>
        /// The TurboGear result decides only the start type. Failures from InstallAndStart
        /// propagate, so Install fails as well.
        /// </summary>
        private void InstallDorroRo(bool IsSupportTurboGear)
        {
            try
            {
                string binaryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DorroRo.exe";
                if (IsSupportTurboGear)
                {
                    BriveriaAPIClass.InstallAndStart("DorroRo", "BRIVERIA Gaming Control Service",
                    Advapi32.SERVICE_WIN32_OWN_PROCESS, binaryPath, ServiceBootFlag.AutoStart);
                }
                else
                {
                    BriveriaAPIClass.InstallAndStart("DorroRo", "BRIVERIA Gaming Control Service",
                    Advapi32.SERVICE_WIN32_OWN_PROCESS, binaryPath, ServiceBootFlag.DemandStart);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends custom command 177 to the DorroRo service if it is running and waits two seconds
        /// before continuing. A missing service or a failed command is ignored, so uninstall goes
        /// on.
        /// </summary>
        private void RestopDorroRo()
        {
            try
            {
                using (ServiceController sc = new ServiceController("DorroRo"))
                {
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        sc.ExecuteCommand(177);
                        Thread.Sleep(2000);
                    }
                    sc.Close();
                }
            }
            catch (Exception ex)
            {
            }
        }
        #endregion

        #region Install
        /// <summary>
        /// base.Install runs before the machine check. The exception thrown on other machines
        /// aborts the install before the service is registered.
        /// </summary>
        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
            if (!IsBRIVERIAMachineByRegistry())
            {
                throw new Exception("Please, Not Briveria Machine");
            }
            // Must run before InstallDorroRo, because its result selects AutoStart or DemandStart.
            bool isSupportTurboGear = CheckSupportTurboGear();
            InstallDorroRo(isSupportTurboGear);
        }

        /// <summary>
        /// Read access on the service's registry key is set before the base commit completes.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            BriveriaAPIClass.SetReadAccess(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64,
                @"SOFTWARE\BRIVERIA\BRIVERIA Gaming Control Service");
            base.Commit(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        /// <summary>
        /// The service is signalled before it is removed. The common data folder deleted afterwards
        /// also holds the Data folder filled by CheckSupportTurboGear.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            RestopDorroRo();
            base.Uninstall(savedState);
            BriveriaAPIClass.Uninstall("DorroRo");
            try
            {
                string CommonConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\BRIVERIA\\DorroRo";
                if (Directory.Exists(CommonConfigPath))
                {
                    Directory.Delete(CommonConfigPath, true);
                }

                // The Log folder sits beside this assembly. Errors while deleting either folder
                // are ignored, so uninstall still completes.
                string logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Log";
                if (Directory.Exists(logPath))
                {
                    Directory.Delete(logPath, true);
                }


            }
            catch(Exception e)
            {

            }
        }
        #endregion
    }
}
