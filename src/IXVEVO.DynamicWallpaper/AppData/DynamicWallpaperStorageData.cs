namespace IXVEVO.DynamicWallpaper.AppData
{
    /// <summary>
    /// The saved settings of Dynamic Wallpaper.
    /// </summary>
    public class DynamicWallpaperStorageData
    {
        /// <summary>
        /// Whether the user turned Dynamic Wallpaper on.
        /// </summary>
        public bool IsDynamicWallpaperOn { get; set; }
    }
}
