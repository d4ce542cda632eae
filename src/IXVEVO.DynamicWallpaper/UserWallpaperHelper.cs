/*
 * Saves the current user's desktop wallpaper registry settings (image path, style and tiling) to a
 * JSON file in the app's local data folder, and can later write them back and apply the wallpaper
 * again. SaveUserWallpaper reads the three values under the Desktop key through the registry SDK
 * and serializes them. RestoreUserWallpaper reads that file, writes the values back to the
 * registry, then calls SystemParametersInfo. The JSON file is the only state the two methods
 * share, so a restore finds nothing to apply until a save has run. Both methods are async void, so
 * callers cannot await them; each catches exceptions and logs them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Hp.Bridge.Client.SDKs.WindowsRegistrySDK;
using Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums;
using IXVEVO.DynamicWallpaper.Logging;
using Newtonsoft.Json;
using Windows.Storage;

namespace IXVEVO.DynamicWallpaper
{
    internal class UserWallpaperHelper
    {
        /// <summary>
        /// Shared by save and restore; a later save overwrites the earlier snapshot.
        /// </summary>
        private static readonly string userWallpaperPath = $"{ApplicationData.Current.LocalFolder.Path}\\UserWallpaperSettings.json";
        private static readonly string wallpaperRegistryKeyPath = "HKEY_CURRENT_USER\\Control Panel\\Desktop";
        private static readonly string wallpaperRegistryValueName = "WallPaper";
        private static readonly string wallpaperStyleRegistryValueName = "WallpaperStyle";
        private static readonly string tileWallpaperRegistryValueName = "TileWallpaper";
        /// <summary>
        /// Win32 SystemParametersInfo action for setting the desktop wallpaper; the flags persist
        /// the change to the user profile and broadcast the setting change to running windows.
        /// </summary>
        private const int SPI_SETDESKWALLPAPER = 20;
        private const int SPIF_UPDATEINIFILE = 0x01;
        private const int SPIF_SENDCHANGE = 0x02;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, string pvParam, int fWinIni);

        /// <summary>
        /// Returns an empty string when the value is absent or the read throws, so a saved snapshot
        /// holds "" rather than failing for a missing value.
        /// </summary>
        private static async Task<string> retrieveRegistryValue(string keyPath, string valueName)
        {
            try
            {
                var result = await WindowsRegistryHelper.ReadRegistryValueAsync(keyPath, valueName, false);
                return result?.DataValue.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"Error retrieving registry value {valueName} from {keyPath}: {ex.Message}", LogType.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// The three reads run one after another, and the snapshot is written only after all of
        /// them finish.
        /// </summary>
        public static async void SaveUserWallpaper()
        {
            try
            {
                Dictionary<string, object> userWallpaperSettings = new Dictionary<string, object>();
                userWallpaperSettings["wallpaperPath"] = await retrieveRegistryValue(wallpaperRegistryKeyPath, wallpaperRegistryValueName);
                userWallpaperSettings["wallpaperStyle"] = await retrieveRegistryValue(wallpaperRegistryKeyPath, wallpaperStyleRegistryValueName);
                userWallpaperSettings["tileWallpaper"] = await retrieveRegistryValue(wallpaperRegistryKeyPath, tileWallpaperRegistryValueName);
                // The same serialized dictionary is logged and then written to the file, replacing
                // any earlier snapshot.
                LogHelper.WriteLog("User wallpaper path retrieved: " + JsonConvert.SerializeObject(userWallpaperSettings), LogType.Info);
                // Save to the JSON settings file
                File.WriteAllText(userWallpaperPath, JsonConvert.SerializeObject(userWallpaperSettings));
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("Error saving user wallpaper: " + ex.Message, LogType.Error);
            }
        }

        public static async void RestoreUserWallpaper()
        {
            try
            {
                if (File.Exists(userWallpaperPath))
                {
                    // Read out all the contents of the file
                    string fileContents = File.ReadAllText(userWallpaperPath).Trim();
                    // Json.NET turns JSON string values into string objects, which the type test
                    // below depends on; malformed content throws and reaches the outer catch.
                    Dictionary<string, object> userWallpaperSettings = JsonConvert.DeserializeObject<Dictionary<string, object>>(fileContents);
                    // Nothing is written unless the saved path is a string naming an existing
                    // file; an empty path saved by a failed read fails the File.Exists check.
                    if (userWallpaperSettings != null && userWallpaperSettings.TryGetValue("wallpaperPath", out var wallpaperPathObj) &&
                        wallpaperPathObj is string wallpaperPath && File.Exists(wallpaperPath))
                    {
                        // Restore wallpaperPath
                        bool regResult = await WindowsRegistryHelper.WriteRegistryValueAsync(
                            wallpaperRegistryKeyPath,
                            wallpaperRegistryValueName,
                            RegistryValueDataTypes.REG_SZ,
                            wallpaperPath);
                        // If the style or tile key is missing from the file, the indexers below
                        // throw after the path has already been written, and the outer catch logs
                        // it; a JSON null falls back to "0".
                        LogHelper.WriteLog($"Restored {wallpaperPath} to registry, result: {regResult}", regResult ? LogType.Info : LogType.Warning);

                        // Restore wallpaperStyle
                        regResult = await WindowsRegistryHelper.WriteRegistryValueAsync(
                            wallpaperRegistryKeyPath,
                            wallpaperStyleRegistryValueName,
                            RegistryValueDataTypes.REG_SZ,
                            userWallpaperSettings["wallpaperStyle"]?.ToString() ?? "0");
                        LogHelper.WriteLog($"Restored WallpaperStyle to registry, result: {regResult}", regResult ? LogType.Info : LogType.Warning);

                        // Restore tileWallpaper
                        regResult = await WindowsRegistryHelper.WriteRegistryValueAsync(
                            wallpaperRegistryKeyPath,
                            tileWallpaperRegistryValueName,
                            RegistryValueDataTypes.REG_SZ,
                            userWallpaperSettings["tileWallpaper"]?.ToString() ?? "0");
                        LogHelper.WriteLog($"Restored TileWallpaper to registry, result: {regResult}", regResult ? LogType.Info : LogType.Warning);

                        // Applies the restored image to the desktop right away, using the path
                        // that passed the File.Exists check.
                        bool sysResult = SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, wallpaperPath, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
                        LogHelper.WriteLog("SystemParametersInfo applied=" + sysResult.ToString(), sysResult ? LogType.Info : LogType.Warning);
                    }
                    else
                    {
                        // Reached when deserialization yields null, the key is missing or not a
                        // string, or the image file no longer exists.
                        LogHelper.WriteLog("Saved wallpaper path is invalid or file missing.", LogType.Warning);
                    }
                }
                else
                {
                    LogHelper.WriteLog("No saved user wallpaper to restore.", LogType.Warning);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("Error restoring user wallpaper: " + ex.Message, LogType.Error);
            }
        }
    }
}
