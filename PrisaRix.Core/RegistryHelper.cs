/*
 * Every call opens the product key anew and disposes it, so nothing is cached. A setting is the
 * registry value named after its ConfigKey member, for example PollingIntervalMinutes.
 */
using System;
using Microsoft.Win32;
using PrisaRix.Core.Constants;

namespace PrisaRix.Core
{
    /// <summary>
    /// Reads and writes the product's settings under one key of the local machine's registry, so the
    /// service and the tray app see the same values.
    /// </summary>
    public static class RegistryHelper
    {
        public const string ProductKey = @"SOFTWARE\PrisaRix";

        public static T GetSetting<T>(ConfigKey key, T defaultValue)
        {
            using (var regKey = Registry.LocalMachine.OpenSubKey(ProductKey))
            {
                var value = regKey?.GetValue(key.ToString());
                // A missing key or value gives defaultValue; otherwise Convert.ChangeType turns
                // the stored DWord or string into T, and throws if it can't.
                return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
            }
        }

        public static bool SettingExists(ConfigKey key)
        {
            using (var regKey = Registry.LocalMachine.OpenSubKey(ProductKey))
            {
                return regKey?.GetValue(key.ToString()) != null;
            }
        }

        public static void SaveSetting(ConfigKey key, int value)
        {
            Save(key, value, RegistryValueKind.DWord);
        }

        public static void SaveSetting(ConfigKey key, string value)
        {
            Save(key, value, RegistryValueKind.String);
        }

        private static void Save(ConfigKey key, object value, RegistryValueKind kind)
        {
            // CreateSubKey creates the product key if it is absent, whereas the reads treat a
            // missing key as a missing value.
            using (var regKey = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                regKey.SetValue(key.ToString(), value, kind);
            }
        }
    }
}
