using Microsoft.Win32;

namespace IXVEVO.DynamicWallpaper.AppData
{
    /// <summary>
    /// Keeps the saved settings in the current user's registry, so that they outlive the process.
    /// </summary>
    public static class DynamicWallpaperStorageDataHelper
    {
        private const string AppDataKeyPath = @"HKEY_CURRENT_USER\Software\IXVEVO.DynamicWallpaper";
        private const string IsDynamicWallpaperOnValueName = nameof(DynamicWallpaperStorageData.IsDynamicWallpaperOn);

        /// <summary>
        /// Read the saved settings; off when never saved.
        /// </summary>
        public static DynamicWallpaperStorageData GetAppData()
        {
            // A missing value gives the default 0, and a missing key gives null, so both read as
            // off. The cast assumes the DWORD that SetAppData writes.
            object isOn = Registry.GetValue(AppDataKeyPath, IsDynamicWallpaperOnValueName, 0) ?? 0;
            return new DynamicWallpaperStorageData { IsDynamicWallpaperOn = (int)isOn != 0 };
        }

        /// <summary>
        /// Save the settings.
        /// </summary>
        public static void SetAppData(DynamicWallpaperStorageData appData)
        {
            // SetValue creates the key when it is missing.
            Registry.SetValue(AppDataKeyPath, IsDynamicWallpaperOnValueName, appData.IsDynamicWallpaperOn ? 1 : 0, RegistryValueKind.DWord);
        }
    }
}
