// Stand-in for HP's registry SDK (Hp.Bridge.Client.SDKs.WindowsRegistrySDK), which is not served: it hands on to
// Microsoft.Win32.Registry, and each call is done before it returns.
using System;
using System.Threading.Tasks;
using Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums;
using Microsoft.Win32;

namespace Hp.Bridge.Client.SDKs.WindowsRegistrySDK
{
    /// <summary>
    /// Reads and writes registry values by full key path, such as HKEY_CURRENT_USER\Control Panel\Desktop.
    /// </summary>
    public static class WindowsRegistryHelper
    {
        /// <summary>
        /// Read a value; null when there is no such value.
        /// </summary>
        /// <param name="use32BitView">Kept for the callers; the registry here has one view.</param>
        public static Task<RegistryValue> ReadRegistryValueAsync(string keyPath, string valueName, bool use32BitView)
        {
            object dataValue = Registry.GetValue(keyPath, valueName, null);
            return Task.FromResult(dataValue == null ? null : new RegistryValue(dataValue));
        }

        /// <summary>
        /// Write a value, making the key when it is missing; false when it fails.
        /// </summary>
        public static Task<bool> WriteRegistryValueAsync(string keyPath, string valueName, RegistryValueDataTypes dataType, object value)
        {
            try
            {
                Registry.SetValue(keyPath, valueName, value, (RegistryValueKind)dataType);
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }
    }

    /// <summary>
    /// A value read from the registry.
    /// </summary>
    public sealed class RegistryValue
    {
        internal RegistryValue(object dataValue)
        {
            DataValue = dataValue;
        }

        /// <summary>
        /// The data of the value.
        /// </summary>
        public object DataValue { get; }
    }
}

namespace Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums
{
    /// <summary>
    /// Registry value types, numbered as Windows numbers them.
    /// </summary>
    public enum RegistryValueDataTypes
    {
        REG_SZ = 1
    }
}
