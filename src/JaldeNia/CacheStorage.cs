/*
 * Saves a text value for each key as a UTF-8 file and reads it back. Reads and writes hold one
 * lock, so they don't interleave within this process. serverRequest.Answer writes successful
 * answers here and reads them back when the server can't be reached.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace JaldeNia
{
    // the last good answers of the launcher's server, one file a key in the cache folder beside the exe
    public static class CacheStorage
    {
        private static readonly string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
        private static readonly object fileLock = new object();

        public static string get_from_cache(string key)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), key);
            lock (fileLock)
            {
                var file = FileName(key);
                // A key that was never written reads as "", the same as an empty saved value.
                return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : "";
            }
        }

        public static void put_to_cache(string key, string value)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), key);
            lock (fileLock)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(FileName(key), value, Encoding.UTF8);
            }
        }

        private static string FileName(string key)
        {
            // The name is the key's UTF-8 bytes in hex, so any key gives a valid file name: "ab"
            // becomes "6162.json".
            return Path.Combine(folder, BitConverter.ToString(Encoding.UTF8.GetBytes(key)).Replace("-", "") + ".json");
        }
    }
}
