// Stand-in for the UHWID hardware library (not served): the facts the launcher asks for,
// read from this machine (Environment, /proc, /sys and the screen).
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace UHWID
{
    public static class WindowsId
    {
        public static string OSName => Environment.OSVersion.VersionString;

        public static string OSArchitecture => Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
    }

    public static class HardwareInfo
    {
        public static string Manufacturer => ReadFile("/sys/class/dmi/id/sys_vendor");

        public static string CpuName => ProcValue("/proc/cpuinfo", "model name");

        public static string CpuMaxSpeed
        {
            get
            {
                var khz = ReadFile("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq");
                return khz != "" ? (long.Parse(khz) / 1000).ToString() : ProcValue("/proc/cpuinfo", "cpu MHz").Split('.')[0];
            }
        }

        public static string CpuCores => Environment.ProcessorCount.ToString();

        public static string TotalPhysicalMemoryMB
        {
            get
            {
                var kb = ProcValue("/proc/meminfo", "MemTotal").Split(' ')[0];
                return kb != "" ? (long.Parse(kb) / 1024).ToString() : "";
            }
        }

        public static string VideocardName => ReadFile("/sys/class/graphics/fb0/name");

        public static string VideocardRamMB
        {
            get
            {
                var bytes = ReadFile("/sys/class/drm/card0/device/mem_info_vram_total");
                return bytes != "" ? (long.Parse(bytes) / 1024 / 1024).ToString() : "0";
            }
        }

        public static string VideocardResolution
        {
            get
            {
                try
                {
                    var bounds = Screen.PrimaryScreen.Bounds;
                    return bounds.Width + "x" + bounds.Height;
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        private static string ReadFile(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        private static string ProcValue(string path, string name)
        {
            var line = File.Exists(path)
                ? File.ReadLines(path).FirstOrDefault(l => l.Split(':')[0].Trim() == name)
                : null;
            return line == null ? "" : line.Substring(line.IndexOf(':') + 1).Trim();
        }
    }
}
