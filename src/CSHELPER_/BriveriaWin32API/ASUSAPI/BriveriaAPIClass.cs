using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BriveriaWin32API.ASUSAPI
{
    /// <summary>
    /// Start types of a service (SERVICE_*_START)
    /// </summary>
    public enum ServiceBootFlag
    {
        BootStart = 0,
        SystemStart = 1,
        AutoStart = 2,
        DemandStart = 3,
        Disabled = 4
    }

    public static class BriveriaAPIClass
    {
        private static IntPtr OpenManager()
        {
            IntPtr scm = Advapi32.OpenSCManager(null, null, Advapi32.SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero)
                throw new ApplicationException("Could not open the service control manager.");
            return scm;
        }

        /// <summary>
        /// Creates the service (or opens it where it exists) and starts it.
        /// </summary>
        public static void InstallAndStart(string serviceName, string displayName, int serviceType, string binaryPath, ServiceBootFlag bootFlag)
        {
            Logger.log_info("Begin - " + serviceName + " : " + binaryPath, typeof(BriveriaAPIClass).Name, "InstallAndStart");
            IntPtr scm = OpenManager();
            try
            {
                IntPtr service = Advapi32.OpenService(scm, serviceName, Advapi32.SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    service = Advapi32.CreateService(scm, serviceName, displayName, Advapi32.SERVICE_ALL_ACCESS, serviceType, (int)bootFlag,
                        Advapi32.SERVICE_ERROR_NORMAL, binaryPath, null, IntPtr.Zero, null, null, null);
                }
                if (service == IntPtr.Zero)
                    throw new ApplicationException("Failed to install service " + serviceName + ".");
                try
                {
                    bool started = Advapi32.StartService(service, 0, null);
                    Logger.log_info("StartService : " + started + " Win32 Error : " + Marshal.GetLastWin32Error(), typeof(BriveriaAPIClass).Name, "InstallAndStart");
                }
                finally
                {
                    Advapi32.CloseServiceHandle(service);
                }
            }
            finally
            {
                Advapi32.CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Stops the service where it runs, then deletes it.
        /// </summary>
        public static void Uninstall(string serviceName)
        {
            Logger.log_info("Begin - " + serviceName, typeof(BriveriaAPIClass).Name, "Uninstall");
            IntPtr scm = OpenManager();
            try
            {
                IntPtr service = Advapi32.OpenService(scm, serviceName, Advapi32.SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                    throw new ApplicationException("Service " + serviceName + " is not installed.");
                try
                {
                    SERVICE_STATUS status = new SERVICE_STATUS();
                    Advapi32.ControlService(service, Advapi32.SERVICE_CONTROL_STOP, ref status);
                    if (!Advapi32.DeleteService(service))
                        throw new ApplicationException("Could not delete service " + serviceName + ".");
                }
                finally
                {
                    Advapi32.CloseServiceHandle(service);
                }
            }
            finally
            {
                Advapi32.CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Gives Everyone read access to the registry key.
        /// </summary>
        public static void SetReadAccess(RegistryHive hive, RegistryView view, string subKey)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ChangePermissions | RegistryRights.ReadKey))
                {
                    RegistrySecurity security = key.GetAccessControl();
                    SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    security.AddAccessRule(new RegistryAccessRule(everyone, RegistryRights.ReadKey,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    key.SetAccessControl(security);
                }
                Logger.log_info("Read access given - " + subKey, typeof(BriveriaAPIClass).Name, "SetReadAccess");
            }
            catch (Exception ex)
            {
                Logger.log_info("Could not set the access control of " + subKey + " : " + ex.Message, typeof(BriveriaAPIClass).Name, "SetReadAccess");
            }
        }
    }
}
