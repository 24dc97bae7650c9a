/*
 * Holds the launcher's settings as strings, read once from the current user's registry key into a
 * dictionary. Each property reads its own entry by the property's name, converts it, and falls
 * back to a default. Each setter stores the text and writes it to the registry at once.
 * LoadFromRegistry and SaveToRegistry give other classes raw values under the same key.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JaldeNia
{
    public class Settings
    {
        public enum Language : byte
        {
            ru = 0,
            en,
        }

        public enum AppState : byte
        {
            minimize,
            minimizeandtray,
            close,
        }

        public const string RegistryPath = @"SOFTWARE\FenlaTor";
        private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static readonly string ApiLauncherKey = ConfigurationManager.AppSettings["ApiLauncherKey"] ?? "";
        public static readonly string ApiSecretKey = ConfigurationManager.AppSettings["ApiSecretKey"] ?? "";
        public const ushort secretKey = 0x4C7A; // XOR key of CryptoAndCodecs.EncodeDecrypt

        private static Settings instance;
        private static readonly object instanceLock = new object();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static Settings Instance()
        {
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new Settings();
                    var rkSoftware = Registry.CurrentUser.CreateSubKey(RegistryPath);
                    foreach (var name in rkSoftware.GetValueNames())
                    {
                        // Every value becomes text, so a number stored as a DWORD reads back as
                        // its decimal digits.
                        instance.values[name] = rkSoftware.GetValue(name).ToString();
                    }
                    rkSoftware.Close();
                }
                return instance;
            }
        }

        /// <summary>
        /// CallerMemberName makes the property's own name the registry value name, so renaming a
        /// property loses its stored value.
        /// </summary>
        public string SessionId { get => Get(""); set => Set(value); }
        public string GA { get => Get(""); set => Set(value); }
        public string DefaultInstallPath { get => Get(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Games") + "\\"); set => Set(value); }
        public string UserAccountActivation { get => Get(""); set => Set(value); }
        public string SelectedProxy { get => Get(""); set => Set(value); }
        public string NotificationUniqueIds { get => Get(""); set => Set(value); }
        public bool AutoLogin { get => Get(false); set => Set(value); }
        public bool StartWithWindowsTray { get => Get(false); set => Set(value); }
        public bool MinimizeAtClose { get => Get(false); set => Set(value); }
        public bool AutoUpdate { get => Get(true); set => Set(value); }
        public bool IsEnabledLogs { get => Get(true); set => Set(value); }
        public bool IsShowLocalGameAccountsScreen { get => Get(true); set => Set(value); }
        /// <summary>
        /// Only the setter clamps: setting 0 or -3 stores 1, but a smaller number already in the
        /// registry reads back unchanged.
        /// </summary>
        public short MaxDownloadThreads { get => Get((short)4); set => Set(Math.Max((short)1, value)); }
        public short ClientAutoUpdaterInterval { get => Get((short)60); set => Set(value); }
        public Language Lang { get => Get(Language.ru); set => Set(value); }
        public AppState GameStartAction { get => Get(AppState.minimize); set => Set(value); }
        public Games.GameType SelectedGame { get => Get(Games.GameType.l2rOld); set => Set(value); }

        public bool StartWithWindows
        {
            get => Get(false);
            set
            {
                Set(value);
                var rkRun = Registry.CurrentUser.CreateSubKey(RunPath);
                if (value)
                {
                    // The path is quoted so that a path with spaces runs as one command.
                    rkRun.SetValue("FenlaTor", "\"" + Application.ExecutablePath + "\"");
                }
                else
                {
                    // Passing false means no error is raised when the value is absent.
                    rkRun.DeleteValue("FenlaTor", false);
                }
                rkRun.Close();
            }
        }

        private T Get<T>(T defaultValue, [CallerMemberName] string name = null)
        {
            lock (values)
            {
                if (!values.TryGetValue(name, out var value))
                {
                    // The default is returned but not stored, so the registry only holds values
                    // that were set at least once.
                    return defaultValue;
                }
                // Enum.Parse accepts a name or a number, so "en" and "1" both give Language.en.
                // Other types parse with the invariant culture: "True" gives true and "60" gives
                // 60. Text that doesn't parse throws.
                return typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), value)
                    : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
        }

        private void Set<T>(T value, [CallerMemberName] string name = null)
        {
            lock (values)
            {
                // Values are written in the form Get reads back: enums as names and bools as True
                // or False.
                values[name] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                SaveToRegistry(name, values[name]);
            }
        }

        // a value under the launcher's key, beside Games' "games"
        public static string LoadFromRegistry(string name)
        {
            // CreateSubKey makes the key if it is missing. An absent value returns null, which the
            // callers in this program replace with empty JSON text.
            var rkSoftware = Registry.CurrentUser.CreateSubKey(RegistryPath);
            var value = rkSoftware.GetValue(name)?.ToString();
            rkSoftware.Close();
            return value;
        }

        public static void SaveToRegistry(string name, string value)
        {
            var rkSoftware = Registry.CurrentUser.CreateSubKey(RegistryPath);
            rkSoftware.SetValue(name, value);
            rkSoftware.Close();
        }
    }
}
