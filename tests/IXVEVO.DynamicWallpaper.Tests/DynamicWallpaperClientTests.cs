/*
 * Drives the client end to end, as the host app would, and checks both its replies and the state
 * it leaves behind. Each request is built with PayloadHelper and sent on a new connection whose
 * only handler is the client singleton. The reply is read back with PayloadParser. The tests share
 * the RStone.ini file at a fixed path, the user's Desktop registry key, the saved on/off setting
 * and any running watchdog processes. Dispose ends the watchdogs and resets the setting to off
 * after every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using IXVEVO.DynamicWallpaper.AppData;
using Microsoft.Win32;
using Newtonsoft.Json;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.Storage;
using Xunit;

namespace IXVEVO.DynamicWallpaper.Tests
{
    public class DynamicWallpaperClientTests : IDisposable
    {
        private const string RStoneIniPath = @"C:\hp\BIN\RStone.ini";
        private const string DeviceRStoneIni = "[BIOS Strings]\nOLED=1\nFeatureByteBrandName=Spectre\nHardwarePlatformCycle=25C1\nSystemID=8C2F";
        private const string DesktopKeyPath = @"HKEY_CURRENT_USER\Control Panel\Desktop";
        /// <summary>
        /// Static, so it keeps counting across every test in the class; it is incremented before
        /// use, so the first write is stamped one minute past the base time and each later write
        /// one minute more.
        /// </summary>
        private static int _iniVersion;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder under
        /// the temp path.
        /// </summary>
        private readonly string _workDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DynamicWallpaperClientTests()
        {
            Directory.CreateDirectory(_workDir);
            // Making the folder current means relative paths used during the test resolve inside
            // it.
            Directory.SetCurrentDirectory(_workDir);
        }

        public void Dispose()
        {
            // Ends the watchdogs first, then saves a fresh DynamicWallpaperStorageData, whose flag
            // defaults to false, so the next test starts with the feature off.
            EndWatchdogs();
            DynamicWallpaperStorageDataHelper.SetAppData(new DynamicWallpaperStorageData());
            // Moves the current directory away first, because Windows will not delete a folder
            // that is the process's current directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(_workDir, true);
        }

        private static Process[] Watchdogs() => Process.GetProcessesByName("IXVEVO.DynamicWallpaperWatchdog");

        private static void EndWatchdogs()
        {
            foreach (Process watchdog in Watchdogs())
            {
                // WaitForExit after Kill makes sure a later Watchdogs() call no longer lists the
                // ended process.
                watchdog.Kill();
                watchdog.WaitForExit();
            }
        }

        private static ValueSet Send(string command, string value = "")
        {
            // The stub connection raises the request on the same thread, so .Result returns as
            // soon as the handler has sent its response.
            var connection = new AppServiceConnection();
            connection.RequestReceived += DynamicWallpaperClient.Instance.HandleConnectionRequestReceived;
            return connection.SendMessageAsync(PayloadHelper.PayloadCreator(command, value)).Result.Message;
        }

        private static string Ask(string command)
        {
            (string subCommand, string value) = PayloadHelper.PayloadParser(Send(command));
            // Every answered request must echo its command as the subCommand; the value returned
            // is JSON text, so a string arrives with its quotes.
            Assert.Equal(command, subCommand);
            return value;
        }

        private static void WriteRStoneIni(string text)
        {
            File.WriteAllText(RStoneIniPath, text);
            // the client rereads the file when its time changes: give each version its own time
            File.SetLastWriteTimeUtc(RStoneIniPath, new DateTime(2026, 1, 1).AddMinutes(++_iniVersion));
        }

        private string SetUserWallpaper(string fileName, string style)
        {
            // Writes an empty file so that the wallpaper path exists on disk, then points the
            // Desktop key's WallPaper and WallpaperStyle values at it.
            string wallpaper = Path.Combine(_workDir, fileName);
            File.WriteAllText(wallpaper, string.Empty);
            Registry.SetValue(DesktopKeyPath, "WallPaper", wallpaper);
            Registry.SetValue(DesktopKeyPath, "WallpaperStyle", style);
            return wallpaper;
        }

        [Fact]
        public void LongValueGoesOutInPiecesAndComesBackWhole()
        {
            string systemId = new string('7', 150);
            WriteRStoneIni("[BIOS Strings]\nSystemID=" + systemId);

            // With a 150-character value, the reply is expected to hold five entries, with data0
            // at the full piece size; PayloadParser must join the pieces back into the JSON
            // string.
            ValueSet reply = Send(DynamicWallpaperCmd._GetSystemID);

            Assert.Equal(5, reply.Count);
            Assert.Equal(PayloadHelper.stringPieceMaxSize, ((string)reply["data0"]).Length);
            Assert.Equal(JsonConvert.SerializeObject(systemId), PayloadHelper.PayloadParser(reply).Item2);
        }

        [Fact]
        public void BiosStringRequestsAnswerRStoneIni()
        {
            WriteRStoneIni(DeviceRStoneIni);

            Assert.Equal("\"1\"", Ask(DynamicWallpaperCmd._GetIsOLED));
            Assert.Equal("\"Spectre\"", Ask(DynamicWallpaperCmd._GetFeatureByteBrandName));
            Assert.Equal("\"25C1\"", Ask(DynamicWallpaperCmd._GetHardwarePlatformCycle));
            Assert.Equal("\"8C2F\"", Ask(DynamicWallpaperCmd._GetSystemID));
        }

        [Fact]
        public void MissingFileOrKeyAnswersEmptyString()
        {
            // Asked before this test writes the file.
            Assert.Equal("\"\"", Ask(DynamicWallpaperCmd._GetSystemID));

            WriteRStoneIni("[BIOS Strings]\nOLED=1");
            Assert.Equal("\"\"", Ask(DynamicWallpaperCmd._GetSystemID));
        }

        [Fact]
        public void IniParserSkipsCommentsAndOtherSectionsAndRereadsAChangedFile()
        {
            // Expects 8C2F, so lines starting with ; or # are skipped and section and key names
            // match regardless of case and surrounding spaces. Matching keys in [Other] and in
            // [Last], after the matching section, must also be ignored.
            WriteRStoneIni("; SystemID=comment\n# SystemID=comment\n[Other]\nSystemID=other\n[ bios strings ]\nsystemid = 8C2F\n[Last]\nSystemID=last");
            Assert.Equal("\"8C2F\"", Ask(DynamicWallpaperCmd._GetSystemID));

            WriteRStoneIni("[BIOS Strings]\nSystemID=8C30");
            Assert.Equal("\"8C30\"", Ask(DynamicWallpaperCmd._GetSystemID));
        }

        [Fact]
        public void EnablementInfoAnswersBiosStringsAndState()
        {
            WriteRStoneIni(DeviceRStoneIni);
            DynamicWallpaperStorageDataHelper.SetAppData(new DynamicWallpaperStorageData { IsDynamicWallpaperOn = true });

            var info = JsonConvert.DeserializeObject<Dictionary<string, object>>(Ask(DynamicWallpaperCmd._GetEnablementInfo));

            // BIOS values come back as strings and the on/off state as a JSON boolean; the
            // dictionary comparison checks every key and value.
            Assert.Equal(new Dictionary<string, object>
            {
                { "OLED", "1" },
                { "FeatureByteBrandName", "Spectre" },
                { "HardwarePlatformCycle", "25C1" },
                { "SystemID", "8C2F" },
                { "DynamicWallpaperOnOff", true }
            }, info);
        }

        [Fact]
        public void TurningOnSavesWallpaperStartsWatchdogAndReadsBackOn()
        {
            string wallpaper = SetUserWallpaper("sky.png", "10");

            // A set request is answered with an empty ValueSet.
            Assert.Empty(Send(DynamicWallpaperCmd._SetDynamicWallpaperOnOff, "true"));

            Assert.NotEmpty(Watchdogs());
            Assert.Equal("{\"IsDynamicWallpaperOn\":true}", Ask(DynamicWallpaperCmd._GetDynamicWallpaperOnOff));
            // Turning on must save the user's wallpaper path and style to a JSON file in the app's
            // local folder.
            var saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                File.ReadAllText($"{ApplicationData.Current.LocalFolder.Path}\\UserWallpaperSettings.json"));
            Assert.Equal(wallpaper, saved["wallpaperPath"]);
            Assert.Equal("10", saved["wallpaperStyle"]);
        }

        [Fact]
        public void TurningOffEndsWatchdogRestoresWallpaperAndReadsBackOff()
        {
            string wallpaper = SetUserWallpaper("sky.png", "10");
            Send(DynamicWallpaperCmd._SetDynamicWallpaperOnOff, "true");
            // Stands in for the wallpaper set while the feature is on, so the test can see that
            // turning off brings back the saved wallpaper and style.
            SetUserWallpaper("dynamic.png", "6");

            Assert.Empty(Send(DynamicWallpaperCmd._SetDynamicWallpaperOnOff, "false"));

            Assert.Empty(Watchdogs());
            Assert.Equal(wallpaper, Registry.GetValue(DesktopKeyPath, "WallPaper", null));
            Assert.Equal("10", Registry.GetValue(DesktopKeyPath, "WallpaperStyle", null));
            Assert.Equal("{\"IsDynamicWallpaperOn\":false}", Ask(DynamicWallpaperCmd._GetDynamicWallpaperOnOff));
        }

        [Fact]
        public void TurningOffKeepsRegistryWhenSavedWallpaperFileIsGone()
        {
            // Deletes the saved wallpaper file before turning on; turning off must then leave
            // WallPaper pointing at the later file.
            File.Delete(SetUserWallpaper("sky.png", "10"));
            Send(DynamicWallpaperCmd._SetDynamicWallpaperOnOff, "true");
            string dynamicWallpaper = SetUserWallpaper("dynamic.png", "6");

            Send(DynamicWallpaperCmd._SetDynamicWallpaperOnOff, "false");

            Assert.Equal(dynamicWallpaper, Registry.GetValue(DesktopKeyPath, "WallPaper", null));
        }

        [Fact]
        public void InitializeRestartsWatchdogWhenSavedStateIsOn()
        {
            Send(DynamicWallpaperCmd._SetDynamicWallpaperOnOff, "true");
            // Ends the watchdog while the saved state stays on, so that Initialize must start it
            // again.
            EndWatchdogs();

            DynamicWallpaperClient.Instance.Initialize();

            Assert.NotEmpty(Watchdogs());
        }

        [Fact]
        public void RequestsTheClientCannotServeAnswerEmptyAndChangeNothing()
        {
            // Turns the feature off first, so the state being checked for change is known.
            Send(DynamicWallpaperCmd._SetDynamicWallpaperOnOff, "false");

            // Neither a value that is not a boolean nor an unknown command may start a watchdog or
            // change the saved state.
            Assert.Empty(Send(DynamicWallpaperCmd._SetDynamicWallpaperOnOff, "maybe"));
            Assert.Empty(Send("IXVEVO.DynamicWallpaper._Unknown"));

            Assert.Empty(Watchdogs());
            Assert.Equal("{\"IsDynamicWallpaperOn\":false}", Ask(DynamicWallpaperCmd._GetDynamicWallpaperOnOff));
        }
    }
}
