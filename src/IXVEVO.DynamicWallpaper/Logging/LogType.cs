namespace IXVEVO.DynamicWallpaper.Logging
{
    /// <summary>
    /// Level of a log line.
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Written by name into each log line, so renaming a member changes the log text.
        /// </summary>
        Info,
        Warning,
        Error
    }
}
