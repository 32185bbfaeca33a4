using System;
using System.Runtime.InteropServices;

namespace BriveriaWin32API
{
    public enum ACLineStatus : byte
    {
        Offline = 0,
        Online = 1,
        Unknown = 255
    }

    /// <summary>
    /// SYSTEM_POWER_STATUS
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemPowerStatus
    {
        public ACLineStatus _ACLineStatus;
        public byte _BatteryFlag;
        public byte _BatteryLifePercent;
        public byte _SystemStatusFlag;
        public int _BatteryLifeTime;
        public int _BatteryFullLifeTime;
    }

    public static class Kernel32
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetSystemPowerStatus(out SystemPowerStatus lpSystemPowerStatus);

        /// <summary>
        /// Returns the export of the module as a delegate of the given type, or null where the export is missing.
        /// </summary>
        public static Delegate GetFunctionAddress(IntPtr hModule, string lpProcName, Type delegateType)
        {
            IntPtr address = IntPtr.Zero;
            try
            {
                address = GetProcAddress(hModule, lpProcName);
            }
            catch (Exception ex)
            {
                Logger.log_info("GetProcAddress - " + lpProcName + " : " + ex.Message, typeof(Kernel32).Name, "GetFunctionAddress");
            }
            if (address == IntPtr.Zero)
                return null;
            return Marshal.GetDelegateForFunctionPointer(address, delegateType);
        }
    }
}
