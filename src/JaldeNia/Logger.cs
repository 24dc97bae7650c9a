/*
 * Writes method calls, errors and messages to Serilog's static logger, but only while
 * Settings.IsEnabledLogs is true. Each call reads the setting again, so turning logs off takes
 * effect at once.
 */
using System;
using System.Linq;
using System.Reflection;
using Serilog;

namespace JaldeNia
{
    public static class Logger
    {
        public static void Method(MethodBase method, params object[] args)
        {
            if (Settings.Instance().IsEnabledLogs)
            {
                Log.Debug("{Method}({Args})", Name(method), Join(args));
            }
        }

        public static void Exception(MethodBase method, Exception exception, params object[] args)
        {
            if (Settings.Instance().IsEnabledLogs)
            {
                Log.Error(exception, "{Method}({Args})", Name(method), Join(args));
            }
        }

        public static void Debug(string message)
        {
            if (Settings.Instance().IsEnabledLogs)
            {
                Log.Debug(message);
            }
        }

        public static void Error(string message)
        {
            if (Settings.Instance().IsEnabledLogs)
            {
                Log.Error(message);
            }
        }

        private static string Name(MethodBase method)
        {
            // A null method gives ".".
            return method?.DeclaringType?.Name + "." + method?.Name;
        }

        private static string Join(object[] args)
        {
            // Null arguments print as "null": the arguments "a" and null join to "a, null", and no
            // arguments give "".
            return string.Join(", ", (args ?? new object[0]).Select(arg => arg ?? "null"));
        }
    }
}
