/*
 * Holds the program's shared helpers: an exception type, a log of failures kept in memory, a typed
 * reader for appSettings, and queries that list the installed .NET runtimes from the registry.
 * EmergencyLog gathers entries as LogException is called and shows them only when Show runs,
 * joined into one Win32 message box that Native imports from user32. The runtime queries read two
 * registry places and return rows of one column, indexed through Columns.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace com.sap.nw.nwbc.util
{
    class NwbcException : Exception
    {
        public NwbcException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Keeps failures in memory and shows them in a window when nothing else can.
    /// </summary>
    static class EmergencyLog
    {
        /// <summary>
        /// Entries keep the order in which they were added, and the shown code never clears them,
        /// so each call to Show repeats every earlier failure.
        /// </summary>
        static readonly List<string> _entries = new List<string>();

        internal static void LogException(Exception e, string text)
        {
            _entries.Add(text + Environment.NewLine + e);
        }

        internal static void Show()
        {
            // An empty line separates the entries. A zero hWnd gives the box no owner window, and
            // the call returns only once the user closes it.
            win32.Native.MessageBox(IntPtr.Zero, string.Join(Environment.NewLine + Environment.NewLine, _entries), "Emergency Log",
                                    win32.Native.MessageBoxOptions.MB_OK | win32.Native.MessageBoxOptions.MB_ICONERROR);
        }
    }
}

namespace com.sap.nw.nwbc.util.win32
{
    class Native
    {
        /// <summary>
        /// MB_OK is zero, so OR-ing it in changes nothing: MB_OK | MB_ICONERROR is 0x10, one OK
        /// button with the error icon.
        /// </summary>
        [Flags]
        internal enum MessageBoxOptions : uint
        {
            MB_OK = 0x00000000,
            MB_ICONERROR = 0x00000010
        }

        /// <summary>
        /// CharSet.Unicode binds MessageBoxW and passes both strings as UTF-16.
        /// </summary>
        [DllImport(@"user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int MessageBox(IntPtr hWnd, string text, string caption, MessageBoxOptions options);
    }
}

namespace com.sap.nw.nwbc.util.config
{
    enum ConfigEntry
    {
        /// <summary>
        /// The member's name itself is used as the appSettings key, so renaming it changes which
        /// entry is read.
        /// </summary>
        SPLASHSCREENTRANSPARENT
    }

    /// <summary>
    /// Reads entries from the program's appSettings.
    /// </summary>
    class ConfigManager
    {
        internal static readonly ConfigManager Instance = new ConfigManager();

        /// <summary>
        /// Returns default(T) when the entry is absent.
        /// </summary>
        internal T ReadValue<T>(ConfigEntry entry)
        {
            var value = ConfigurationManager.AppSettings[entry.ToString()];
            // A missing key gives default(T), for example false for bool. A value that is present
            // is converted with the invariant culture, so "true" becomes true and "0.5" parses the
            // same under any locale. A value that does not convert makes Convert.ChangeType throw.
            return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace com.sap.nw.nwbc.util.info
{
    static class BasicSystemInformation
    {
        internal enum Columns
        {
            /// <summary>
            /// ProductName is 0, the only cell of each row these queries build.
            /// </summary>
            ProductName
        }

        const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
        const string UserAgentKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\5.0\User Agent\Post Platform";

        /// <summary>
        /// A row for each key under NDP that carries a Version value.
        /// </summary>
        internal static List<string[]> GetInstalledRuntimesFromRegistry()
        {
            var rows = new List<string[]>();
            using (var key = Registry.LocalMachine.OpenSubKey(NdpKey))
            {
                AddRuntimes(key, rows);
            }
            return rows;
        }

        /// <summary>
        /// The walk is depth first and adds a parent's row before its children's rows. A null key,
        /// meaning absent or not openable, adds nothing. Each opened subkey is disposed once its
        /// subtree is done.
        /// </summary>
        static void AddRuntimes(RegistryKey key, List<string[]> rows)
        {
            if (key == null)
            {
                return;
            }
            var version = key.GetValue("Version") as string;
            if (version != null)
            {
                // For example, a Version of 4.8.03761 gives the row ".NET Framework 4.8.03761".
                rows.Add(new[] { ".NET Framework " + version });
            }
            foreach (var name in key.GetSubKeyNames())
            {
                using (var subKey = key.OpenSubKey(name))
                {
                    AddRuntimes(subKey, rows);
                }
            }
        }

        /// <summary>
        /// A row for each .NET token that Windows adds to the browser user agent.
        /// </summary>
        internal static List<string[]> GetInstalledRuntimesFromUserAgent()
        {
            var rows = new List<string[]>();
            using (var key = Registry.LocalMachine.OpenSubKey(UserAgentKey))
            {
                if (key != null)
                {
                    foreach (var name in key.GetValueNames())
                    {
                        // Only value names are checked, not their data, and string.Contains
                        // compares by ordinal and is case sensitive: ".NET4.6" is kept, "SLCC2" is
                        // dropped.
                        if (name.Contains(".NET"))
                        {
                            rows.Add(new[] { name });
                        }
                    }
                }
            }
            return rows;
        }
    }
}
