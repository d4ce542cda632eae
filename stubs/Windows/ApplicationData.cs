// Stand-in for the Windows Runtime type Windows.Storage.ApplicationData, which needs Windows itself: the app's
// local folder is a folder of the user's local application data, made on first use.
using System;
using System.IO;

namespace Windows.Storage
{
    /// <summary>
    /// The app's data stores.
    /// </summary>
    public sealed class ApplicationData
    {
        /// <summary>
        /// The data stores of this app.
        /// </summary>
        public static ApplicationData Current { get; } = new ApplicationData();

        /// <summary>
        /// The app's own writable folder.
        /// </summary>
        public StorageFolder LocalFolder
        {
            get
            {
                // Unlike Windows, whose folder is the package's LocalState, this one lies under
                // local application data.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVEVO.DynamicWallpaper");
                Directory.CreateDirectory(path);
                return new StorageFolder(path);
            }
        }
    }

    /// <summary>
    /// A folder.
    /// </summary>
    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        /// <summary>
        /// The full path of the folder.
        /// </summary>
        public string Path { get; }
    }
}
