/*
 * Locates an install directory through a 64-bit HKEY_LOCAL_MACHINE registry value, loads a native
 * x64 library from it and drives GPU clock and voltage offsets through functions exported by that
 * library. GPUCPlusClass owns the raw module handle, the native instance handle and the bound
 * function delegates, and implements ICalneTor. CalneTor is the public entry point:
 * GPULibraryInitialization builds a helper, loads the library, binds the exports and creates the
 * native instance, in that order. Tuning and error queries then go through the helper, and
 * UnInitialization or either finalizer releases everything through Free.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;

namespace WeldaTix
{
    public class GPUCPlusClass : ICalneTor
    {
        /// <summary>
        /// Returns an empty string when the key or the InstalledDir value is absent, which
        /// Initialization treats as "not installed".
        /// </summary>
        private string GetBriveriaGamingCenterInstalledDirectory()
        {
            string InstalledDir = string.Empty;

            // The 64-bit registry view is read explicitly, so a 32-bit process still sees the
            // 64-bit key rather than the redirected one.
            RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (localMachineKey != null)
            {
                RegistryKey InstallKeyPath = localMachineKey.OpenSubKey(@"SOFTWARE\BRIVERIA\BRIVERIA Gaming Control Service");
                if (InstallKeyPath != null)
                {
                    InstalledDir = (string)InstallKeyPath.GetValue("InstalledDir", string.Empty);
                    InstallKeyPath.Close();
                }
            }
            return InstalledDir;
        }

        private IntPtr g_GPUControlLibrary = IntPtr.Zero;
        private IntPtr g_GPUControlHandle = IntPtr.Zero;

        public GPUCPlusClass()
        {
        }

        ~GPUCPlusClass()
        {
            Free();
        }

        /// <summary>
        /// Can be called more than once, for example explicitly and again from the finalizer,
        /// because every handle and delegate is reset afterwards and each release step first checks
        /// for zero or null.
        /// </summary>
        public void Free()
        {
            // The native instance is deleted before the library is unloaded, because the delete
            // delegate points into the library's code, which FreeLibrary may unmap.
            if (g_GPUControlHandle != IntPtr.Zero && pGPUControl_DeleteClassIntance != null)
            {
                pGPUControl_DeleteClassIntance(g_GPUControlHandle);
            }

            if (g_GPUControlLibrary != IntPtr.Zero)
                BriveriaWin32API.Kernel32.FreeLibrary(g_GPUControlLibrary);
            
            g_GPUControlHandle = IntPtr.Zero;
            g_GPUControlLibrary = IntPtr.Zero;

            pGPUControl_CreateClassInstance = null;
            pGPUControl_DeleteClassIntance = null;
            pGPUControl_ConfigureGPUOverClock = null;
            pGPUControl_LastErrorStatus = null;
            
        }

        /// <summary>
        /// Succeeds only when a nonzero module handle comes back; it binds no exports, so
        /// InitalFunction must be called afterwards.
        /// </summary>
        public bool Initialization()
        {
            string InstalledDir = GetBriveriaGamingCenterInstalledDirectory();
            BriveriaWin32API.Logger.log_info("Begin - Initialization : " + InstalledDir, GetType().Name, MethodBase.GetCurrentMethod().Name);
            if (!string.IsNullOrEmpty(InstalledDir))
            {
                // The registry value is joined with no separator, so it must already end in a
                // backslash: "C:\App\" becomes "C:\App\x64\WeldaTixLibrary.dll".
                InstalledDir += @"x64\WeldaTixLibrary.dll";
                // Get a handle to the DLL module.
                g_GPUControlLibrary = BriveriaWin32API.Kernel32.LoadLibrary(InstalledDir);

                BriveriaWin32API.Logger.log_info("strDllPath : " + InstalledDir, GetType().Name, MethodBase.GetCurrentMethod().Name);
                // Logged whatever the load result, so on success this number may not describe this
                // call.
                BriveriaWin32API.Logger.log_info("Win32 Error : " + Marshal.GetLastWin32Error().ToString(), GetType().Name, MethodBase.GetCurrentMethod().Name);
            }
            BriveriaWin32API.Logger.log_info("End - " + g_GPUControlLibrary.ToString(), GetType().Name, MethodBase.GetCurrentMethod().Name);

            return g_GPUControlLibrary != IntPtr.Zero;
        }

        /// <summary>
        /// Exports are bound as a chain in which each lookup runs only if the previous one
        /// succeeded: delete, configure, create, then last error. A missing delete export therefore
        /// leaves every delegate null and returns false. A missing last-error export does not fail
        /// the call, because only the create delegate decides the outcome.
        /// </summary>
        public bool InitalFunction(UInt32 GamngCenterVersion, int VendorID)
        {
            BriveriaWin32API.Logger.log_info("Begin - ", GetType().Name, MethodBase.GetCurrentMethod().Name);

            pGPUControl_DeleteClassIntance = (GPUControl_DeleteClassInstance)BriveriaWin32API.Kernel32.GetFunctionAddress(g_GPUControlLibrary, "DeleteGPUControlClassInstance", typeof(GPUControl_DeleteClassInstance));
            if (pGPUControl_DeleteClassIntance != null)
            {
                pGPUControl_ConfigureGPUOverClock = (GPUControl_ConfigureGPUOverClock)BriveriaWin32API.Kernel32.GetFunctionAddress(g_GPUControlLibrary, "ConfigureGPUOverClock", typeof(GPUControl_ConfigureGPUOverClock));
            }

            if (pGPUControl_ConfigureGPUOverClock != null)
            {
                pGPUControl_CreateClassInstance = (GPUControl_CreateClassInstance)BriveriaWin32API.Kernel32.GetFunctionAddress(g_GPUControlLibrary, "CreateGPUControlClassInstance", typeof(GPUControl_CreateClassInstance));
            }

            if (pGPUControl_CreateClassInstance != null)
            {
                pGPUControl_LastErrorStatus = (GPUControl_LastErrorStatus)BriveriaWin32API.Kernel32.GetFunctionAddress(g_GPUControlLibrary, "GetLastErrorStatus", typeof(GPUControl_LastErrorStatus));
            }
 
            if (pGPUControl_CreateClassInstance != null)
            {
                BriveriaWin32API.Logger.log_info("pGPUControl_CreateClassInstance ", GetType().Name, MethodBase.GetCurrentMethod().Name);
                g_VendorID = VendorID;
                // The native create call fills g_GPUControlHandle through the ref parameter, and
                // its own result becomes the return value, so the "End" log below is skipped on
                // this path.
                return pGPUControl_CreateClassInstance(GamngCenterVersion, ref g_GPUControlHandle, VendorID);
            }
            BriveriaWin32API.Logger.log_info("End - ", GetType().Name, MethodBase.GetCurrentMethod().Name);

            return false;
        }

        /// <summary>
        /// Returns -1 when no instance handle or configure delegate exists. Otherwise it returns
        /// the native function's result unchanged.
        /// </summary>
        public int ConfigureTuningValue(int ProcessorClockOffset, int MemoryClockOffset, int VoltageOffset)
        {
            if (g_GPUControlHandle != IntPtr.Zero && pGPUControl_ConfigureGPUOverClock != null)
            {
                return pGPUControl_ConfigureGPUOverClock(g_GPUControlHandle, ProcessorClockOffset, MemoryClockOffset, VoltageOffset);
            }
            return -1;
        }

        /// <summary>
        /// Int32.MaxValue means the export was never bound. If instance creation failed, the native
        /// function receives a zero handle.
        /// </summary>
        public int LastErrorStatus()
        {
            if (pGPUControl_LastErrorStatus != null)
            {
                return pGPUControl_LastErrorStatus(g_GPUControlHandle);
            }

            return Int32.MaxValue;
        }

        /// <summary>
        /// All exports are declared StdCall to match the native library. A bool return is marshaled
        /// as a 4-byte Win32 BOOL by default.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GPUControl_ConfigureGPUOverClock(IntPtr GPUControlHandle, int ProcessorClockOffset, int MemoryClockOffset, int VoltageOffset);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool GPUControl_CreateClassInstance(UInt32 GamngCenterVersion, ref IntPtr GPUControlHandle, int Vendor);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GPUControl_DeleteClassInstance(IntPtr GPUControlHandle);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GPUControl_GetDisplayVendor();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GPUControl_LastErrorStatus(IntPtr GPUControlHandle);
        
        private GPUControl_ConfigureGPUOverClock pGPUControl_ConfigureGPUOverClock = null;
        private GPUControl_CreateClassInstance pGPUControl_CreateClassInstance = null;
        private GPUControl_DeleteClassInstance pGPUControl_DeleteClassIntance = null;
        private GPUControl_LastErrorStatus pGPUControl_LastErrorStatus = null;
        private int g_VendorID = 0;
    }

    public class CalneTor
    {
        private ICalneTor g_GPUHelper = null;

        public CalneTor()
        {
        }

        ~CalneTor()
        {
            UnInitialization();
        }

        /// <summary>
        /// A new helper is created on every call, and the vendor ID passed on is always 1. On any
        /// failure the helper is freed and set to null, so later calls take their "no helper"
        /// branches instead of calling into a half-initialized library.
        /// </summary>
        public bool GPULibraryInitialization(UInt32 GamingCenterVersion)
        {
            BriveriaWin32API.Logger.log_info("Begin - GamingCenterVersion : " + GamingCenterVersion.ToString(), GetType().Name, MethodBase.GetCurrentMethod().Name);
            bool bRetVal = false;
            g_GPUHelper = new GPUCPlusClass();
            bRetVal = g_GPUHelper.Initialization();
            BriveriaWin32API.Logger.log_info("Initialization : " + bRetVal.ToString(), GetType().Name, MethodBase.GetCurrentMethod().Name);
            if (bRetVal)
            {
                bRetVal = g_GPUHelper.InitalFunction(GamingCenterVersion, 1);
                BriveriaWin32API.Logger.log_info("InitalFunction : " + bRetVal.ToString(), GetType().Name, MethodBase.GetCurrentMethod().Name);
            }

            if (!bRetVal)
            {
                g_GPUHelper.Free();
                g_GPUHelper = null;
            }

            BriveriaWin32API.Logger.log_info("End - bRetVal : " + bRetVal.ToString(), GetType().Name, MethodBase.GetCurrentMethod().Name);
            return bRetVal;
        }

        /// <summary>
        /// The finalizer also calls this, and it is harmless after an explicit call because the
        /// helper is already null.
        /// </summary>
        public void UnInitialization()
        {
            if (g_GPUHelper != null)
            {
                g_GPUHelper.Free();
            }
            g_GPUHelper = null;
        }

        public int LastErrorStatus
        {
            get
            {
                if (g_GPUHelper != null)
                {
                    return g_GPUHelper.LastErrorStatus();
                }
                else
                    return 123456;
            }
        }

        public bool ConfigureTuningValue(int ProcessorClockOffset, int MemoryClockOffset, int VoltageOffset)
        {
            if (g_GPUHelper != null)
            {
                // Collapses the native result to success only when it is exactly 0, so the
                // helper's -1 fallback also yields false.
                return (g_GPUHelper.ConfigureTuningValue(ProcessorClockOffset, MemoryClockOffset, VoltageOffset) == 0);
            }

            return false;
        }

        /// <summary>
        /// Passes a voltage offset of 0 and returns the raw result. -123 marks a missing helper,
        /// distinct from the helper's own -1 for a missing handle or export.
        /// </summary>
        public int ConfigureTuningValue(int ProcessorClockOffset, int MemoryClockOffset)
        {
            if (g_GPUHelper != null)
            {
                return g_GPUHelper.ConfigureTuningValue(ProcessorClockOffset, MemoryClockOffset, 0);
            }

            return -123;
        }
    }

    /// <summary>
    /// Callers are expected to call Initialization, then InitalFunction, before
    /// ConfigureTuningValue or LastErrorStatus, and to call Free last.
    /// </summary>
    interface ICalneTor
    {
        bool Initialization();

        void Free();

        bool InitalFunction(UInt32 GamngCenterVersion, int VendorID);

        int ConfigureTuningValue(int ProcessorClockOffset, int MemoryClockOffset, int VoltageOffset);

        int LastErrorStatus();
    }
}
