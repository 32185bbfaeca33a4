/*
 * Runs a Windows service that applies GPU clock offsets from a tuning configuration, using one
 * offset pair on AC power and another on battery. On start it reads a registry flag. When the flag
 * is on, it loads offsets for modes 1 to 4, initializes the tuning library and arms a one-shot,
 * one-second timer whose handler applies the offsets. A native control handler, registered by the
 * service itself, receives power source changes, arrivals and removals of one device interface
 * class, and custom commands. These restart that timer or apply offsets directly. Stopping sets
 * the offsets back to zero and releases the tuning library and the notification handles.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Globalization;
using BriveriaWin32API;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using BRIVERIAGamingCenterXMLHelper;
using System.Timers;
using WeldaTix;
using System.Diagnostics;

namespace DorroRo
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Holds the processor and memory clock offsets for one tuning mode; both stay 0 unless
        /// LoadGPUConfiguration parses a value for them.
        /// </summary>
        public class GPUTurboGearItems
        {
            public int ProcessorOffset;
            public int MemoryOffset;
            public GPUTurboGearItems()
            {

            }
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Culture used for the case-insensitive comparison of device interface class GUID strings
        /// in ServiceControlHandler.
        /// </summary>
        CultureInfo g_EnglishCulture = new CultureInfo("en-US");
        /// <summary>
        /// One-shot timer whose handler applies the offsets; it stays null until StartToOverclock
        /// succeeds, which is why every caller checks it for null before restarting it.
        /// </summary>
        private System.Timers.Timer BehaviorStatusTimer;

        /// <summary>
        /// Offsets per tuning mode, indexed by mode number 1 to 4 with slot 0 left null; it stays
        /// null when the configuration does not allow GPU tuning.
        /// </summary>
        private GPUTurboGearItems[] TurboGearModeForGPU;
        private CalneTor g_GPUTuningControlHelper = null;

        /// <summary>
        /// Set by LoadConfigureFile only when the overclock type is 1 or 3; every path that reads
        /// TurboGearModeForGPU checks it first.
        /// </summary>
        private bool g_SupportGPUTuning;
        /// <summary>
        /// In-memory copy of the EnableOC registry flag taken at start; custom command 0xFF sets it
        /// to true without writing the registry.
        /// </summary>
        private bool IsEnableGPUOC;
        /// <summary>
        /// True only after both the configuration load and the library initialization succeed;
        /// custom command 0xFF reruns StartToOverclock while it is false.
        /// </summary>
        private bool g_Initialization = false;

        /// <summary>
        /// Both values come from the configuration on a model match; g_OverClockType decides
        /// whether GPU offsets are loaded at all.
        /// </summary>
        private int g_SupportTurboGearMode;
        private int g_OverClockType;
        /// <summary>
        /// Keeps the native control handler delegate referenced for the service's lifetime, so the
        /// garbage collector cannot reclaim it while native code can still call it.
        /// </summary>
        Advapi32.ServiceControlHandlerEx myCallback = null;
        /// <summary>
        /// Directory of the running executable, filled in OnStart; log files go under its Log
        /// subfolder.
        /// </summary>
        private string ServicePath = string.Empty;
        private string ConfigureFolder = string.Empty;

        /// <summary>
        /// Registry key under HKLM, read through the 64-bit view, that holds the EnableOC and
        /// IsEnableLog values.
        /// </summary>
        private static string g_stringASUSGPUReg = @"SOFTWARE\BRIVERIA\DorroRo";

        /// <summary>
        /// Notification handles kept so ServiceControlHandler can unregister them on stop or
        /// shutdown; zero means nothing is registered.
        /// </summary>
        private IntPtr deviceEventHandle = IntPtr.Zero;
        private IntPtr hPowerSrc = IntPtr.Zero;

        /// <summary>
        /// EnableGPUOc Flag
        /// </summary>
        static private bool EnableGPUOC
        {
            // Defaults to true whenever the key or value is missing or reading throws, so
            // overclocking is on unless the value exists and is 0.
            get
            {
                bool bEnableGPUOC = true;
                try
                {
                    RegistryKey regKeyMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    if (regKeyMachine != null)
                    {
                        RegistryKey g_rkExecutedSW = regKeyMachine.OpenSubKey(g_stringASUSGPUReg);
                        if (g_rkExecutedSW != null)
                        {
                            object obj;
                            obj = g_rkExecutedSW.GetValue("EnableOC", 1);
                            if (obj != null)
                            {
                                // Any nonzero DWORD counts as enabled; a value of another type
                                // fails the cast, and the catch then keeps the default of true.
                                bEnableGPUOC = (int)obj != 0;
                            }
                            g_rkExecutedSW.Close();
                        }
                        regKeyMachine.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    bEnableGPUOC = true;
                }

                return bEnableGPUOC;
            }
            // Writes 1 or 0 as a DWORD; the key is opened for writing but not created, so nothing
            // is stored when it is absent, and errors are ignored.
            set
            {
                try
                {
                    RegistryKey regKeyMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    if (regKeyMachine != null)
                    {
                        RegistryKey g_rkExecutedSW = regKeyMachine.OpenSubKey(g_stringASUSGPUReg, true);
                        if (g_rkExecutedSW != null)
                        {
                            int iSetValue = 0;
                            if (value == true)
                                iSetValue = 1;
                            g_rkExecutedSW.SetValue("EnableOC", iSetValue, RegistryValueKind.DWord);
                            g_rkExecutedSW.Close();
                        }
                        regKeyMachine.Close();
                    }
                }
                catch (System.Exception ex)
                {

                }
            }
        }
        /// <summary>
        /// Builds the path from the main module's directory plus subDirectory and creates it if
        /// needed. Any exception makes it return null. With an empty subDirectory the result is the
        /// executable's own directory.
        /// </summary>
        protected string GetROGServiceExePath(string subDirectory)
        {
            string Result = null;
            try
            {
                string path = Path.GetDirectoryName(Process.GetCurrentProcess().Modules[0].FileName) + subDirectory;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                Result = path;
            }
            catch (System.Exception ex)
            {

            }
            return Result;
        }

        /// <summary>
        /// Logging is enabled only when IsEnableLog is exactly 1; a missing key or value, any other
        /// number, or a failed read yields false.
        /// </summary>
        public bool IsEnableNormalLog()
        {
            int iIsEnable = 0;
            try
            {
                RegistryKey regKeyMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (regKeyMachine != null)
                {
                    RegistryKey g_rkExecutedSW = regKeyMachine.OpenSubKey(g_stringASUSGPUReg);
                    if (g_rkExecutedSW != null)
                    {
                        iIsEnable = (int)g_rkExecutedSW.GetValue("IsEnableLog", iIsEnable);
                        g_rkExecutedSW.Close();
                    }
                    regKeyMachine.Close();
                }
            }
            catch (System.Exception ex)
            {

            }
            return iIsEnable == 1;
        }
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Must run before logging starts, because the log folder is derived from this path.
            ServicePath = GetROGServiceExePath("");
            ConfigureFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\BRIVERIA\\DorroRo\\Data";

            if (IsEnableNormalLog() == true)
            {
                // The file name embeds the start time as two-digit hours, minutes and seconds, so
                // a start at 9:05:07 gives DorroRoLog_090507.
                Logger.init(string.Format("DorroRoLog_{0:00}{1:00}{2:00}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second), ServicePath + "\\" + "Log");
                Logger.enable(-1);
            }


            // The registry flag is read only here, so later registry changes are not picked up
            // until the next start.
            IsEnableGPUOC = EnableGPUOC;
            Logger.log_info("Is Enable GPU OC - " + IsEnableGPUOC, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            if (IsEnableGPUOC == true)
            {
                StartToOverclock();

            }

            // The control handler is registered even when overclocking is off, so custom command
            // 0xFF can still enable tuning later.
            RegisterDeviceNotification();


        }

        /// <summary>
        /// Runs setup in order: configuration, then the tuning library, then the timer and device
        /// notifications; each step is skipped once an earlier one fails.
        /// </summary>
        private void StartToOverclock()
        {
            Logger.log_info("Begin - ", this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            g_Initialization = LoadConfigureFile();

            if (g_Initialization)
            {
                g_GPUTuningControlHelper = new CalneTor();
                // The library is created only for a matching model, and g_Initialization then
                // carries its initialization result.
                g_Initialization = g_GPUTuningControlHelper.GPULibraryInitialization(3u);
            }
            if (g_Initialization)
            {
                BehaviorStatusTimer = new System.Timers.Timer();
                // AutoReset is off, so each Start produces exactly one run of the handler a second
                // later; other handlers restart the timer to apply the offsets again.
                BehaviorStatusTimer.AutoReset = false;
                BehaviorStatusTimer.Interval = 1 * 1000;
                BehaviorStatusTimer.Elapsed += new ElapsedEventHandler(BehaviorStatusTimer_Elapsed);
                BehaviorStatusTimer.Start();

                // Device interface notifications are registered only after the library
                // initialized, since their handlers restart this timer.
                RegDeviceChangeEvent();
            }




            Logger.log_info("End - ", this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
        }
        /// <summary>
        /// Returns true only when GetSystemPowerStatus succeeds and reports the AC line as online;
        /// a failed call or any other line status counts as battery.
        /// </summary>
        private bool IsACPowerStatus()
        {
            bool bResult = false;

            SystemPowerStatus state = new SystemPowerStatus();

            if (Kernel32.GetSystemPowerStatus(out state))
            {
                bResult = state._ACLineStatus == ACLineStatus.Online;
            }

            return bResult;
        }

        /// <summary>
        /// Returns whether the CPU model matches the configuration. GPU offsets are loaded only on
        /// a match and only for overclock types 1 and 3, so a true result can still leave
        /// TurboGearModeForGPU null.
        /// </summary>
        public bool LoadConfigureFile()
        {
            Logger.log_info("Begin -", this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            bool bResult = false;
            BRIVERIAGamingCenterXMLHelper.BRIVERIATurboGearConfiguration TurboGearConfig = new BRIVERIATurboGearConfiguration(true);
            g_SupportGPUTuning = false;
            TurboGearModeForGPU = null;
            bResult = TurboGearConfig.CPUModelIsMatch();
            Logger.log_info(string.Format("NB Model : {0}  CPU Mode Name : {1} ", TurboGearConfig.NBModelName, TurboGearConfig.GetCPUMode), this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if (bResult == true)
            {
                g_SupportTurboGearMode = TurboGearConfig.SupportOverClockMode;
                g_OverClockType = TurboGearConfig.OverClockType;
                Logger.log_info(string.Format("Support TurboGear Mode : {0}  OverClock Type : {1} ", g_SupportTurboGearMode, g_OverClockType), this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
                if (g_OverClockType == 1 || g_OverClockType == 3)
                {
                    g_SupportGPUTuning = true;
                    // Five slots, so the mode numbers 1 to 4 can be used directly as indexes.
                    TurboGearModeForGPU = new GPUTurboGearItems[5];
                }

                GPUTurboGearItems TurboGearItemForGPU = null;
                for (int TurboMode = 1; TurboMode <= 4; TurboMode++)
                {
                    Logger.log_info("SelectedOverClockMode : " + TurboMode, this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);

                    // The mode is selected before LoadGPUConfiguration reads the offset
                    // properties, so each slot receives the values read under its own mode.
                    TurboGearConfig.SelectedOverClockMode(TurboMode);
                    if (g_SupportGPUTuning)
                    {
                        LoadGPUConfiguration(TurboGearConfig, out TurboGearItemForGPU);

                        TurboGearModeForGPU[TurboMode] = TurboGearItemForGPU;
                    }
                }


            }

            Logger.log_info("End - bRetVal : " + bResult, this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            return bResult;
        }

        /// <summary>
        /// Parses the processor and memory offset strings of the selected mode into a new item; a
        /// missing or non-integer string gives 0, so "150" yields 150 and "abc" yields 0.
        /// </summary>
        private void LoadGPUConfiguration(BRIVERIATurboGearConfiguration TurboGearConfig, out GPUTurboGearItems m_GPUTurboGearItems)
        {
            string stringValue;
            int value = 0;
            Logger.log_info("Begin -", this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            m_GPUTurboGearItems = new GPUTurboGearItems();
            stringValue = TurboGearConfig.GPUProcessorClockOffset;
            if ((!string.IsNullOrEmpty(stringValue)) && int.TryParse(stringValue, out value))
            {
                m_GPUTurboGearItems.ProcessorOffset = value;
            }
            else
                m_GPUTurboGearItems.ProcessorOffset = 0;
            // When TryParse fails it leaves value at 0, so the log shows the raw string next to 0.
            Logger.log_info(string.Format("Graphics Clock Offset : {0} - {1} ", stringValue, value), this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);

            // Reset here so that, when the memory string is skipped without parsing, the log does
            // not show the processor value.
            value = 0;
            stringValue = TurboGearConfig.GPUMemoryClockOffset;
            if ((!string.IsNullOrEmpty(stringValue)) && int.TryParse(stringValue, out value))
            {
                m_GPUTurboGearItems.MemoryOffset = value;
            }
            else
                m_GPUTurboGearItems.MemoryOffset = 0;

            Logger.log_info(string.Format("Memory Clock Offset : {0} - {1} ", stringValue, value), this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);

            Logger.log_info("End -", this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Applies the mode 3 offsets on AC power and the mode 1 offsets otherwise. It does so only
        /// while tuning is enabled and supported and the library exists, and it runs once per timer
        /// start.
        /// </summary>
        private void BehaviorStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Logger.log_info("Begin - " + CanStop, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            BehaviorStatusTimer.Stop();
            if (IsEnableGPUOC == true && g_GPUTuningControlHelper != null && g_SupportGPUTuning)
            {
                if (IsACPowerStatus() == true)
                {
                    g_GPUTuningControlHelper.ConfigureTuningValue(TurboGearModeForGPU[3].ProcessorOffset, TurboGearModeForGPU[3].MemoryOffset);
                    Logger.log_info("Is AC - Processor Offset :  " + TurboGearModeForGPU[3].ProcessorOffset + " Memory Offset : " + TurboGearModeForGPU[3].MemoryOffset, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                }
                else
                {
                    g_GPUTuningControlHelper.ConfigureTuningValue(TurboGearModeForGPU[1].ProcessorOffset, TurboGearModeForGPU[1].MemoryOffset);
                    Logger.log_info("Is DC - Processor Offset :  " + TurboGearModeForGPU[1].ProcessorOffset + " Memory Offset : " + TurboGearModeForGPU[1].MemoryOffset, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                }

            }

            Logger.log_info("End - " + CanStop, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);

        }
        /// <summary>
        /// Command 0xFF enables tuning, runs setup if it has not yet succeeded, and schedules the
        /// timer. 177 sets both offsets to zero, 163 applies mode 3 and 161 applies mode 1; these
        /// three act only after setup succeeded with tuning supported. Any other value is only
        /// logged.
        /// </summary>
        protected void CustomCommand(int Command)
        {
            Logger.log_info(string.Format("Begin - Command : 0x{0:X} ", Command), this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if (Command == 0xFF)
            {
                IsEnableGPUOC = true;
                if (g_Initialization == false)
                {
                    StartToOverclock();
                }
                // The timer is null when setup failed, and then nothing is scheduled.
                if (BehaviorStatusTimer != null)
                {
                    BehaviorStatusTimer.Stop();
                    BehaviorStatusTimer.Interval = 1 * 1000;
                    BehaviorStatusTimer.Start();
                }
            }
            else if (IsEnableGPUOC == true && g_Initialization == true && g_GPUTuningControlHelper != null && g_SupportGPUTuning)
            {
                if (Command == 177)
                {
                    g_GPUTuningControlHelper.ConfigureTuningValue(0, 0);
                    Logger.log_info("Processor Offset :  " + 0 + " Memory Offset : " + 0, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                }
                else if (Command == 163)
                {
                    g_GPUTuningControlHelper.ConfigureTuningValue(TurboGearModeForGPU[3].ProcessorOffset, TurboGearModeForGPU[3].MemoryOffset);
                    Logger.log_info("Processor Offset :  " + TurboGearModeForGPU[3].ProcessorOffset + " Memory Offset : " + TurboGearModeForGPU[3].MemoryOffset, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                }
                else if (Command == 161)
                {
                    g_GPUTuningControlHelper.ConfigureTuningValue(TurboGearModeForGPU[1].ProcessorOffset, TurboGearModeForGPU[1].MemoryOffset);
                    Logger.log_info("Processor Offset :  " + TurboGearModeForGPU[1].ProcessorOffset + " Memory Offset : " + TurboGearModeForGPU[1].MemoryOffset, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                }
            }
            Logger.log_info("End - ", this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Only a power status change restarts the timer, so the AC or battery offsets are applied
        /// again a second later; other statuses, including the resume events forwarded here, are
        /// only traced.
        /// </summary>
        private void PowerEvent(PowerBroadcastStatus powerStatus)
        {
            Logger.log_trace("Beging - PowerBroadcastStatus : " + powerStatus, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            switch (powerStatus)
            {

                case PowerBroadcastStatus.PowerStatusChange:
                    if (IsEnableGPUOC == true && BehaviorStatusTimer != null)
                    {
                        BehaviorStatusTimer.Stop();
                        BehaviorStatusTimer.Interval = 1 * 1000;
                        BehaviorStatusTimer.Start();
                    }
                    break;
                default:
                    break;
            }

            Logger.log_trace("End - ", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }
        /// <summary>
        /// Native control handler registered for the service. It handles stop, shutdown, device,
        /// power and custom controls itself and then calls the matching ServiceBase members
        /// (OnShutdown, Stop, OnPowerEvent, OnPause, OnContinue, OnCustomCommand). It returns 0 for
        /// every control.
        /// </summary>
        private int ServiceControlHandler(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            Logger.log_info("Being - Control : " + control + "- Event type : " + eventType, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            switch (control)
            {
                case Advapi32.SERVICE_CONTROL_STOP:
                // Control 5 shares the stop cleanup, then calls OnShutdown instead of Stop.
                case 5:
                    // Sets the offsets back to zero first; this happens only if tuning was set up
                    // and supported.
                    CustomCommand(177);
                    if (deviceEventHandle != IntPtr.Zero)
                        User32.UnregisterDeviceNotification(deviceEventHandle);
                    // Handles are zeroed after unregistering, so a second stop or shutdown does
                    // not unregister them again.
                    deviceEventHandle = IntPtr.Zero;
                    if (hPowerSrc != IntPtr.Zero)
                        User32.UnregisterPowerSettingNotification(hPowerSrc);
                    hPowerSrc = IntPtr.Zero;

                    if (control == 5)
                        OnShutdown();

                    // Stop ends up running OnStop, which zeroes the offsets again and releases the
                    // library.
                    if (control == Advapi32.SERVICE_CONTROL_STOP)
                        Stop();
                    break;
                case 11:
                    // For device events the header is read first, because only its device type
                    // says the data can be read as a device interface structure.
                    if (eventType == User32.DBT_DEVICEARRIVAL)
                    {

                        DEV_BROADCAST_HDR deviceNotification = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(eventData, typeof(DEV_BROADCAST_HDR));
                        if (deviceNotification.dbcc_devicetype == User32.DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            DEV_BROADCAST_DEVICEINTERFACE dbcc = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(eventData, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                            // The device name is upper-cased and searched for VEN_10DE; a match
                            // restarts the library session and, if that succeeds, schedules the
                            // offsets again.
                            string sEvent = new string(dbcc.dbcc_name);
                            Logger.log_info("VEN ID : " + sEvent, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                            if (sEvent.ToUpper().Contains("VEN_10DE"))
                            {

                                if (IsEnableGPUOC == true)
                                {
                                    if (g_GPUTuningControlHelper != null)
                                    {
                                        // The library is uninitialized before being initialized
                                        // again with the same argument StartToOverclock uses.
                                        g_GPUTuningControlHelper.UnInitialization();
                                    }
                                    if (g_GPUTuningControlHelper != null && g_SupportGPUTuning)
                                    {
                                        Logger.log_info("GPU  OC Library", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                                        if (g_GPUTuningControlHelper.GPULibraryInitialization(3u))
                                        {
                                            BehaviorStatusTimer.Stop();
                                            BehaviorStatusTimer.Start();
                                        }
                                    }

                                }

                            }

                            // The "B" format produces the braced form, which is compared, ignoring
                            // case, with the interface class RegDeviceChangeEvent registered; a
                            // match schedules the offsets again.
                            Guid classGuid = new Guid(dbcc.dbcc_classguid);
                            string sValue = classGuid.ToString("B");
                            Logger.log_info("DBT_DEVICEARRIVAL Event interface - " + sValue, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                            if (string.Compare(sValue, "{5b45201d-f2f2-4f3b-85bb-30ff1f953599}", true, g_EnglishCulture) == 0)
                            {
                                BehaviorStatusTimer.Stop();
                                BehaviorStatusTimer.Start();
                                Logger.log_info(" DBT_DEVICEARRIVAL - Resetting Graphics" + classGuid.ToString(), this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                            }
                        }


                    }
                    else if (eventType == User32.DBT_DEVICEREMOVECOMPLETE)
                    {
                        // Removal of that same interface class also restarts the timer; the vendor
                        // name check applies only to arrivals.
                        DEV_BROADCAST_HDR deviceNotification = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(eventData, typeof(DEV_BROADCAST_HDR));
                        if (deviceNotification.dbcc_devicetype == User32.DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            DEV_BROADCAST_DEVICEINTERFACE dbcc = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(eventData, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                            Guid classGuid = new Guid(dbcc.dbcc_classguid);
                            string sValue = classGuid.ToString("B");
                            Logger.log_info("DBT_DEVICEREMOVECOMPLETE Event interface - " + sValue, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                            if (string.Compare(sValue, "{5b45201d-f2f2-4f3b-85bb-30ff1f953599}", true, g_EnglishCulture) == 0)
                            {
                                BehaviorStatusTimer.Stop();
                                BehaviorStatusTimer.Start();
                                Logger.log_info("DBT_DEVICEREMOVECOMPLETE - Resetting Graphics" + classGuid.ToString(), this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                            }
                        }

                    }


                    break;
                case 13:
                    // For power events, only event type 32787 carrying the AC/DC power source GUID
                    // counts as a power status change; the resume types are forwarded with their
                    // own status.
                    if (eventType == 32787)
                    {
                        POWERBROADCAST_SETTING setting = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(eventData, typeof(POWERBROADCAST_SETTING));
                        if (setting.PowerSetting == User32.GUID_ACDC_POWER_SOURCE)
                        {
                            Logger.log_info("Guid : " + setting.PowerSetting, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                            PowerEvent(PowerBroadcastStatus.PowerStatusChange);
                            // PowerEvent restarts the timer, then the ServiceBase override
                            // receives the same status.
                            OnPowerEvent(PowerBroadcastStatus.PowerStatusChange);
                        }

                    }
                    else if (eventType == (int)PowerBroadcastStatus.ResumeAutomatic)
                    {
                        PowerEvent(PowerBroadcastStatus.ResumeAutomatic);
                        OnPowerEvent(PowerBroadcastStatus.ResumeAutomatic);
                    }
                    else if (eventType == (int)PowerBroadcastStatus.ResumeCritical)
                    {
                        PowerEvent(PowerBroadcastStatus.ResumeCritical);
                        OnPowerEvent(PowerBroadcastStatus.ResumeCritical);
                    }
                    else if (eventType == (int)PowerBroadcastStatus.ResumeSuspend)
                    {
                        PowerEvent(PowerBroadcastStatus.ResumeSuspend);
                        OnPowerEvent(PowerBroadcastStatus.ResumeSuspend);
                    }
                    break;
                case 2:
                    OnPause();
                    break;
                case 3:
                    OnContinue();
                    break;
                default:
                    // Codes 128 to 255 go to CustomCommand and then OnCustomCommand; other
                    // unlisted codes are ignored.
                    if (control >= 128 && control <= 255)
                    {
                        CustomCommand(control);
                        OnCustomCommand(control);
                    }
                    break;
            }
            Logger.log_info("End  ", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return 0;
        }
        /// <summary>
        /// Register service call handler to process message including device change and power setting event
        /// </summary>
        private void RegisterDeviceNotification()
        {
            Logger.log_info("Begin : ", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            if (myCallback == null)
            {
                // The handler is created and registered only once, under this.ServiceName.
                myCallback = new Advapi32.ServiceControlHandlerEx(ServiceControlHandler);
                Advapi32.RegisterServiceCtrlHandlerEx(this.ServiceName, myCallback, IntPtr.Zero);
            }
            // The power source notification needs the service handle; its handle is stored in
            // hPowerSrc for release on stop or shutdown.
            if (this.ServiceHandle != IntPtr.Zero)
            {
                hPowerSrc = User32.RegisterPowerSettingNotification(this.ServiceHandle, ref User32.GUID_ACDC_POWER_SOURCE, 1);
                Logger.log_info("Power Src Handle : " + hPowerSrc, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            }
            Logger.log_info("End : ", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }
        /// <summary>
        /// Registers the service handle for arrival and removal notifications of one device
        /// interface class, the same GUID ServiceControlHandler compares against.
        /// </summary>
        public void RegDeviceChangeEvent()
        {
            Guid deviceInterface = new Guid("{5B45201D-F2F2-4F3B-85BB-30FF1F953599}");

            DEV_BROADCAST_DEVICEINTERFACE devInterface = new DEV_BROADCAST_DEVICEINTERFACE();
            // The size field must hold the marshaled size of the structure, which is also the size
            // of the unmanaged buffer allocated next.
            devInterface.dbcc_size = Marshal.SizeOf(devInterface);
            devInterface.dbcc_devicetype = User32.DBT_DEVTYP_DEVICEINTERFACE;
            devInterface.dbcc_classguid = deviceInterface.ToByteArray();
            IntPtr devInterfacePtr = Marshal.AllocHGlobal(devInterface.dbcc_size);
            Marshal.StructureToPtr(devInterface, devInterfacePtr, true);
            deviceEventHandle = User32.RegisterDeviceNotification(this.ServiceHandle, devInterfacePtr, 1);
            // The unmanaged copy of the filter is freed right after the call; the returned handle
            // is kept in deviceEventHandle for unregistering.
            Marshal.FreeHGlobal(devInterfacePtr);
            Logger.log_info("Event Handle : " + deviceEventHandle, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
        }
        /// <summary>
        /// Stops the timer first so a pending run does not apply offsets again. Then, when the
        /// library exists, it sets both offsets to 0 and uninitializes it. The logger is closed
        /// last, so the end is still logged.
        /// </summary>
        protected override void OnStop()
        {
            Logger.log_info("Being - ", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            if (BehaviorStatusTimer != null)
                BehaviorStatusTimer.Stop();
            if (g_GPUTuningControlHelper != null)
            {
                g_GPUTuningControlHelper.ConfigureTuningValue(0, 0);
                Logger.log_info("Processor Offset :  " + 0 + " Memory Offset : " + 0, this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                g_GPUTuningControlHelper.UnInitialization();
            }

            // With the helper null, the timer and device arrival paths skip tuning, and commands
            // 161, 163 and 177 are ignored.
            g_GPUTuningControlHelper = null;
            Logger.log_info("End - ", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            Logger.disable(4);
            Logger.close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name set here is the one RegisterDeviceNotification passes to
        /// RegisterServiceCtrlHandlerEx.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
