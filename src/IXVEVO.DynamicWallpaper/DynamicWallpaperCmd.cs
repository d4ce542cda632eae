/*
 * Defines the subcommand strings exchanged in the subCommand entry of app service messages. Each
 * is the shared prefix followed by the constant's own name, and DynamicWallpaperClient switches on
 * these strings and echoes them back in its replies.
 */
using Windows.Foundation.Collections;
using Windows.Storage;

namespace IXVEVO.DynamicWallpaper
{
    public class DynamicWallpaperCmd
    {
        private const string _prefix = "IXVEVO.DynamicWallpaper.";

        public const string _GetDynamicWallpaperOnOff = _prefix + "_GetDynamicWallpaperOnOff";
        public const string _SetDynamicWallpaperOnOff = _prefix + "_SetDynamicWallpaperOnOff";

        public const string _GetIsOLED = _prefix + "_GetIsOLED";
        public const string _GetFeatureByteBrandName = _prefix + "_GetFeatureByteBrandName";
        public const string _GetHardwarePlatformCycle = _prefix + "_GetHardwarePlatformCycle";
        public const string _GetSystemID = _prefix + "_GetSystemID";
        public const string _GetEnablementInfo = _prefix + "_GetEnablementInfo";
    }
}
