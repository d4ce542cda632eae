/*
 * Serves app service requests that read or change a dynamic wallpaper on/off setting and report
 * hardware strings read from an INI file. Each request goes from HandleConnectionRequestReceived
 * into the singleton's AppServiceRequestHandler. The handler decodes the chunked message with
 * PayloadHelper, dispatches on the subcommand and returns a chunked JSON reply. The on/off flag is
 * read and written through DynamicWallpaperStorageDataHelper. Turning it on saves the user's
 * wallpaper and starts the watchdog executable, and turning it off kills the watchdog and
 * background processes and restores the wallpaper. The parsed INI file is cached under a lock and
 * reloaded when its write time changes.
 */
using IXVEVO.DynamicWallpaper.AppData;
using IXVEVO.DynamicWallpaper.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
namespace IXVEVO.DynamicWallpaper
{
    /// <summary>
    /// Client listener for Dynamic Wallpaper configuration communication.
    /// </summary>
    public class DynamicWallpaperClient
    {
        /// <summary>
        /// Holds the connection of the most recent request and is replaced on every request
        /// received.
        /// </summary>
        public AppServiceConnection AppServiceConnection;
        /// <summary>
        /// Guards _iniFileHelper and _iniLastWriteUtc so that the cache check, the reload and the
        /// lookup in GetRStoneInfo happen as one step.
        /// </summary>
        private readonly object _iniSync = new object();
        /// <summary>
        /// Fixed location read by GetRStoneInfo; all hardware strings come from the one section
        /// named below.
        /// </summary>
        private const string RStoneIniPath = @"C:\hp\BIN\RStone.ini";
        private const string RStoneSection = "BIOS Strings";
        private IniFileHelper _iniFileHelper;
        /// <summary>
        /// Write time of the file when the cache was built. It starts at MinValue, so the first
        /// load is forced by the null check on _iniFileHelper and not by this value.
        /// </summary>
        private DateTime _iniLastWriteUtc = DateTime.MinValue;

        // Singleton
        private static readonly Lazy<DynamicWallpaperClient> lazy = new Lazy<DynamicWallpaperClient>(() => new DynamicWallpaperClient());

        /// <summary>
        /// Created on first access; Lazy with its default mode runs the factory only once, even
        /// when threads race.
        /// </summary>
        public static DynamicWallpaperClient Instance { get { return lazy.Value; } }

        /// <summary>
        /// Initialize to detect the previous state.
        /// </summary>
        public void Initialize()
        {
            try
            {
                //Detect previous On/Off state, if it was on, launch the Watchdog
                var appData = DynamicWallpaperStorageDataHelper.GetAppData();
                bool isOn = appData.IsDynamicWallpaperOn;
                // Restores the running state at startup: when the stored flag is on the watchdog
                // is started again, and when it is off nothing is launched or killed.
                if (isOn)
                {
                    LaunchFeatureProcess();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(string.Format("Initialize(): {0}", ex), LogType.Error);
            }
        }

        /// <summary>
        /// Being async void, this handler cannot pass exceptions to its caller, so every failure is
        /// caught and logged with its message only.
        /// </summary>
        public async void HandleConnectionRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            AppServiceConnection = sender;
            try
            {
                var message = args.Request.Message;
                var result = DynamicWallpaperClient.Instance.AppServiceRequestHandler(message);
                // A reply is always sent, even when it is empty; unknown commands, the set command
                // and handler failures all produce an empty ValueSet.
                await args.Request.SendResponseAsync(result);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message, LogType.Error);
            }
        }
        #region DynamicWallpaper Setting Logic
        /// <summary>
        /// Decodes the subcommand and its reassembled value, then runs the matching action. It
        /// returns a reply that echoes the subcommand and carries the JSON of the result; any
        /// exception gives an empty ValueSet.
        /// </summary>
        private ValueSet AppServiceRequestHandler(ValueSet message)
        {
            try
            {
                (string cmd, string value) = PayloadHelper.PayloadParser(message);
                LogHelper.WriteLog($"Receive: subCommand = {cmd}, value = {value}");

                // Stays empty for the set command and for any unmatched subcommand, including the
                // empty one PayloadParser returns when the message has no subCommand key.
                var res = new ValueSet();
                switch (cmd)
                {
                    case DynamicWallpaperCmd._GetDynamicWallpaperOnOff:
                        res = PayloadHelper.PayloadCreator(DynamicWallpaperCmd._GetDynamicWallpaperOnOff,
                            JsonConvert.SerializeObject(DynamicWallpaperStorageDataHelper.GetAppData()));
                        break;
                    case DynamicWallpaperCmd._SetDynamicWallpaperOnOff:
                    {
                        // The value is JSON, so a request carries true or false; anything else
                        // throws here and is answered with an empty reply by the outer catch.
                        bool onOff = JsonConvert.DeserializeObject<bool>(value);
                        SetDynamicWallpaperOnOff(onOff);
                    }
                        break;
                    case DynamicWallpaperCmd._GetIsOLED:
                        res = PayloadHelper.PayloadCreator(DynamicWallpaperCmd._GetIsOLED,
                            JsonConvert.SerializeObject(GetRStoneInfo("OLED")));
                        break;
                    case DynamicWallpaperCmd._GetFeatureByteBrandName:
                        res = PayloadHelper.PayloadCreator(DynamicWallpaperCmd._GetFeatureByteBrandName,
                            JsonConvert.SerializeObject(GetRStoneInfo("FeatureByteBrandName")));
                        break;
                    case DynamicWallpaperCmd._GetHardwarePlatformCycle:
                        res = PayloadHelper.PayloadCreator(DynamicWallpaperCmd._GetHardwarePlatformCycle,
                            JsonConvert.SerializeObject(GetRStoneInfo("HardwarePlatformCycle")));
                        break;
                    case DynamicWallpaperCmd._GetSystemID:
                        res = PayloadHelper.PayloadCreator(DynamicWallpaperCmd._GetSystemID,
                            JsonConvert.SerializeObject(GetRStoneInfo("SystemID")));
                        break;
                    case DynamicWallpaperCmd._GetEnablementInfo:
                        // Gathers the four INI strings and the stored flag into one JSON object
                        // with four string members and a boolean DynamicWallpaperOnOff member.
                        var enablementInfo = new Dictionary<string, object>
                        {
                            {"OLED",GetRStoneInfo("OLED")},
                            {"FeatureByteBrandName", GetRStoneInfo("FeatureByteBrandName")},
                            {"HardwarePlatformCycle", GetRStoneInfo("HardwarePlatformCycle")},
                            {"SystemID", GetRStoneInfo("SystemID")},
                            {"DynamicWallpaperOnOff", DynamicWallpaperStorageDataHelper.GetAppData().IsDynamicWallpaperOn}
                        };
                        res = PayloadHelper.PayloadCreator(DynamicWallpaperCmd._GetEnablementInfo, JsonConvert.SerializeObject(enablementInfo));
                        break;
                }
                return res;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{ex}", LogType.Error);
                return new ValueSet();
            }
        }

        /// <summary>
        /// Returns the value for key from the fixed section of the INI file, or an empty string
        /// when the file, section or key is missing or any step fails.
        /// </summary>
        private string GetRStoneInfo(string key)
        {
            try
            {
                string path = RStoneIniPath;
                if (!File.Exists(path))
                {
                    LogHelper.WriteLog(@"RStone.ini not found: " + path, LogType.Error);
                    return string.Empty;
                }

                // reload only if file timestamp changed
                DateTime lastWrite;
                // A failed time read counts as MinValue. The cache still loads on first use, and
                // after that it is kept for as long as the time keeps reading as MinValue.
                try { lastWrite = File.GetLastWriteTimeUtc(path); }
                catch { lastWrite = DateTime.MinValue; }

                lock (_iniSync)
                {
                    // Reloads when nothing is cached or the write time differs from the cached
                    // one. For example, after the file is rewritten its new time no longer
                    // matches, so the next call parses it again, while calls that see the same
                    // time reuse the parsed data.
                    if (_iniFileHelper == null || lastWrite != _iniLastWriteUtc)
                    {
                        // If the file disappears after the existence check, the constructor throws
                        // before the assignment. The outer catch then returns an empty string and
                        // the previous cache stays in place.
                        _iniFileHelper = new IniFileHelper(path);
                        _iniLastWriteUtc = lastWrite;
                        LogHelper.WriteLog("RStone.ini loaded (cache refresh).");
                    }

                    // Section and key are matched case-insensitively; Get returns null for a
                    // missing entry, which becomes an empty string here.
                    return _iniFileHelper.Get(RStoneSection, key) ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{ex}", LogType.Error);
                return string.Empty;
            }
        }


        /// <summary>
        /// Turn the DynamicWallpaper on or off
        /// </summary>
        private void SetDynamicWallpaperOnOff(bool onOff)
        {
            try
            {
                LogHelper.WriteLog($"SetDynamicWallpaperOnOff()={onOff}");
                if (onOff)
                {
                    // Saves the current wallpaper before anything is started, so a later switch to
                    // off has something to restore.
                    UserWallpaperHelper.SaveUserWallpaper();

                    // The stored flag still holds the old value at this point. When switching from
                    // off, LaunchFeatureProcess therefore kills any running watchdog or background
                    // process before it starts a new watchdog.
                    LaunchFeatureProcess();
                }
                else
                {
                    // Each kill waits for the process to exit, so the wallpaper is restored only
                    // after both kinds of process are gone.
                    KillFeatureProcess();

                    UserWallpaperHelper.RestoreUserWallpaper();
                }
                // Update and save the registry values
                var appData = DynamicWallpaperStorageDataHelper.GetAppData();
                // The flag is saved only after the process and wallpaper steps; if a wallpaper
                // helper throws, the catch skips this save and the stored state stays unchanged.
                appData.IsDynamicWallpaperOn = onOff;
                DynamicWallpaperStorageDataHelper.SetAppData(appData);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{ex}", LogType.Error);
            }
        }

        /// <summary>
        /// If DynamicWallpaper is Off, make sure its processes are not running, then launch the Watchdog
        /// </summary>
        private void LaunchFeatureProcess()
        {
            // Starts the watchdog on every call, from the folder that holds the executing
            // assembly; a missing executable throws and is only logged.
            try
            {
                // Check the current On/Off state
                bool shouldFpAlive = CheckIfFeatureOn();

                // Check if feature process and wathdog process are alive
                Process[] fpProcesses = Process.GetProcessesByName("IXVEVO.DynamicWallpaperBackground");
                // Processes are matched by name without the .exe extension, and any count above
                // zero counts as alive.
                bool isFpAlive = fpProcesses.Any();
                Process[] watchdogProcesses = Process.GetProcessesByName("IXVEVO.DynamicWallpaperWatchdog");
                bool isWatchdogAlive = watchdogProcesses.Any();
                LogHelper.WriteLog($"shouldFpAlive = {shouldFpAlive}, isFpAlive = {isFpAlive}, isWatchdogAlive = {isWatchdogAlive}");

                // if feature process should not alive, but it's alive now, kill it.
                if((!shouldFpAlive) && (isFpAlive || isWatchdogAlive))
                {
                    // Reached when the stored flag is off and either process is running, so both
                    // are killed before the new watchdog starts; when the flag is on, running
                    // processes are left as they are.
                    KillFeatureProcess();
                }

                // launch Watchdog
                string watchDogPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "IXVEVO.DynamicWallpaperWatchdog.exe");

                // Launch the Watchdog
                Process.Start(watchDogPath);

                LogHelper.WriteLog("Launch Watchdog completed");
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{ex}", LogType.Error);
            }
        }

        /// <summary>
        /// Kill feature process and Watchdog
        /// </summary>
        private void KillFeatureProcess()
        {
            try
            {
                // Find all Watching Process
                Process[] fpProcesses = Process.GetProcessesByName("IXVEVO.DynamicWallpaperBackground");
                Process[] watchdogProcesses = Process.GetProcessesByName("IXVEVO.DynamicWallpaperWatchdog");

                // Kill Watchdog first, so when Watchdog Monitor found FP.exe is gone will not launch it again.
                if (!watchdogProcesses.Any())
                {
                    //Logging
                    LogHelper.WriteLog("IXVEVO.DynamicWallpaperWatchdog.exe is not running.");
                }
                else
                {
                    foreach (var watchdogProcess in watchdogProcesses)
                    {
                        // An exception from Kill, for example on a process that has already
                        // exited, ends both loops; the catch logs it and any later processes keep
                        // running.
                        watchdogProcess.Kill();
                        // Waits with no timeout until the process has exited before moving to the
                        // next one.
                        watchdogProcess.WaitForExit();

                        //Logging
                        LogHelper.WriteLog($"IXVEVO.DynamicWallpaperWatchdog.exe (PID: {watchdogProcess.Id}) has been terminated.");
                    }
                }

                //kill feature process
                if (!fpProcesses.Any())
                {
                    //Logging
                    LogHelper.WriteLog("IXVEVO.DynamicWallpaperBackground.exe is not running.");
                }
                else
                {
                    foreach (var fpProcess in fpProcesses)
                    {
                        // Runs only after every watchdog in the list has exited, so the ordering
                        // described above holds for the whole list.
                        fpProcess.Kill();
                        fpProcess.WaitForExit();

                        //Logging
                        LogHelper.WriteLog($"IXVEVO.DynamicWallpaperBackground.exe (PID: {fpProcess.Id}) has been terminated.");
                    }
                }
            }
            catch (Exception ex)
            {
                //Logging
                LogHelper.WriteLog($"Failed to kill IXVEVO.DynamicWallpaperBackground.exe: {ex}", LogType.Error);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Reads the stored flag and treats any storage failure as off.
        /// </summary>
        private bool CheckIfFeatureOn()
        {
            bool ifFeatureOn = false;
            try
            {
                ifFeatureOn = DynamicWallpaperStorageDataHelper.GetAppData().IsDynamicWallpaperOn;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{ex}");
            }
            return ifFeatureOn;
        }
        #endregion
    }
}
