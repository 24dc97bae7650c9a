/*
 * Small helpers for the launcher: a hardware id hashed from machine facts, free space on a path's
 * drive, and opening links. It also holds time and percent conversions and a check for one
 * installed program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JaldeNia
{
    public static class userFunctions
    {
        /// <summary>
        /// Lazy computes the id once, on the first call, and every later call returns the same
        /// text.
        /// </summary>
        private static readonly Lazy<string> hardwareUid = new Lazy<string>(() =>
        {
            var facts = string.Join("|", UHWID.WindowsId.OSName, UHWID.WindowsId.OSArchitecture,
                UHWID.HardwareInfo.Manufacturer, UHWID.HardwareInfo.CpuName, UHWID.HardwareInfo.CpuCores,
                UHWID.HardwareInfo.TotalPhysicalMemoryMB, UHWID.HardwareInfo.VideocardName);
            using (var md5 = MD5.Create())
            {
                // The id is the MD5 of the joined facts as 32 uppercase hex digits, so a change in
                // any one fact gives a different id.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(facts))).Replace("-", string.Empty);
            }
        });

        public static string getHardwareUid()
        {
            return hardwareUid.Value;
        }

        // free megabytes on the drive that holds path
        public static long get_free_space(string path)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), path);
            var fullPath = Path.GetFullPath(path);
            // The longest matching root wins: on Unix, a path under a mount point at /home picks
            // that drive rather than /. First throws if no ready drive holds the path.
            var drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && fullPath.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .First();
            // Integer division rounds down: 1,572,864 bytes give 1.
            return drive.AvailableFreeSpace / 1024 / 1024;
        }

        public static string openLink(string url)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), url);
            try
            {
                // Mono can't hand a link or a file to the desktop's opener: it is called by name there
                Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + (File.Exists(url) ? Path.GetFullPath(url) : url) + "\"")
                    : new ProcessStartInfo(url) { UseShellExecute = true });
                return "success";
            }
            catch (Exception ex)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), ex, url);
                return "error";
            }
        }

        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // The stamp counts seconds from the Unix epoch in UTC, and the result is converted to
            // local time.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }

        public static double calculatePercent(double done, double total)
        {
            // Rounds to two places: 1 of 3 gives 33.33. A total of 0 gives infinity, or NaN when
            // done is also 0.
            return Math.Round(done * 100d / total, 2);
        }

        // Lavasoft Web Companion, installed or running
        public static bool detectWebCompanion()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lavasoft\Web Companion"))
            {
                // Either the registry key or a running process named WebCompanion is enough for
                // true.
                return key != null || Process.GetProcessesByName("WebCompanion").Length > 0;
            }
        }
    }
}
