/*
 * Sets up a debug-level file log and loads the games from the registry. It then runs the main
 * window until that window closes, and flushes the log last.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Serilog;

namespace JaldeNia
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "launcher.log"))
                .CreateLogger();
            Games.LoadFromRegistry();
            Application.EnableVisualStyles();
            Application.Run(new Form1());
            Log.CloseAndFlush();
        }
    }
}
