/*
 * Starts one launcher for a whole collection of tests and lets them drive it and read back what it
 * prints. The constructor puts a recording xdg-open script first on PATH and deletes the
 * launcher's cache folder and data_inf.bin. It then starts LauncherServer under mono, which
 * answers from ServerData, and redirects Console into a LineWriter. Last, it runs Form1 on its own
 * STA thread and waits for the window to be shown. Tests send calls through Call, write server
 * answers with Serve, and wait for printed lines with Printed or Script; each of those removes the
 * line it returns. StopServer and StartServer let a test cut the connection and bring it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using JaldeNia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Launcher.Tests
{
    // the launcher's window as Program starts it, with what it prints collected line by line
    public class LauncherFixture : IDisposable
    {
        /// <summary>
        /// Receives everything written to Console after the constructor redirects it. It is written
        /// from the launcher's threads and read from test threads, so its methods lock.
        /// </summary>
        private readonly LineWriter output = new LineWriter();
        /// <summary>
        /// Holds only the most recently started process, so StopServer kills the one from the last
        /// StartServer call.
        /// </summary>
        private Process server;
        /// <summary>
        /// Assigned on the window's own thread. It is set by the time the constructor returns,
        /// because the constructor waits for Shown, which can only follow the assignment.
        /// </summary>
        public Form1 Form { get; private set; }

        // the folder that the server stand-in answers from
        public readonly string ServerData = TempFolder();

        // what the system's opener (xdg-open) was handed, one line a call
        public readonly string Opened = TempFolder() + "opened.txt";

        public LauncherFixture()
        {
            var bin = TempFolder();
            // The script appends its first argument and a newline to Opened, so each call to the
            // opener adds exactly one line.
            File.WriteAllText(bin + "xdg-open", "#!/bin/sh\necho \"$1\" >> '" + Opened + "'\n");
            // WriteAllText does not make the file executable. WaitForExit makes sure chmod has
            // finished before anything can try to run the script.
            Process.Start("chmod", "+x " + bin + "xdg-open").WaitForExit();
            // Putting bin first means this script is found before any installed xdg-open by every
            // process started from here on, since child processes inherit the environment.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Removing the cache folder and data_inf.bin means no cached answers or saved data
            // from an earlier run can be read by the launcher; File.Delete does nothing when the
            // file is absent.
            var cache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
            if (Directory.Exists(cache))
                Directory.Delete(cache, true);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data_inf.bin"));
            // StartServer returns only once port 80 accepts connections, so the server is
            // reachable before the window exists.
            StartServer();
            // Console is redirected before the window thread starts, so the launcher's very first
            // printed line is captured too.
            Console.SetOut(output);
            var shown = new ManualResetEventSlim();
            // The WinForms message loop runs on this thread. IsBackground lets the test process
            // end even if the loop is still running.
            var thread = new Thread(() =>
            {
                Games.LoadFromRegistry();
                Form = new Form1();
                Form.Shown += (sender, e) => shown.Set();
                Application.Run(Form);
            }) { IsBackground = true };
            // WinForms controls need a single-threaded apartment, and this has to be set before
            // Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // If the window is not shown within 60 seconds, the fixture fails, and with it every
            // test in the collection.
            Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "the launcher's window did not open");
            // Taking the first "load:" line here removes it, so a later Printed("load: ") matches
            // a new page load and not this initial one.
            Assert.Equal("load: localfolder://testlauncher/auth.html", Printed("load: "));
        }

        // a call as a page makes it: the method's name and its arguments
        public string Call(params object[] call)
        {
            // For example, Call("setServer", "14", "onServerSet") passes the string
            // ["setServer","14","onServerSet"]. The return value is whatever the browser object's
            // Call returns; calls that take a callback name also print a script line later, which
            // Script reads.
            return Form1.chromeBrowser.Call(JsonConvert.SerializeObject(call));
        }

        // the file that the server stand-in answers to a request for path
        public void Serve(string path, string content)
        {
            // A path such as "app/signin.json" needs its folder created first. Writing again
            // overwrites the file, so a test can change the answer between calls.
            Directory.CreateDirectory(Path.GetDirectoryName(ServerData + path));
            File.WriteAllText(ServerData + path, content);
        }

        public void StartServer()
        {
            // Climbs five folders up from the test output folder to find the server project's
            // Debug build, so that build must exist before the tests run.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..",
                "stubs", "LauncherServer", "bin", "Debug", "net48", "LauncherServer.exe");
            // Both paths are quoted so spaces survive, and the data folder is the server's only
            // argument.
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + ServerData + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Output is redirected and read asynchronously but thrown away, so the server's prints
            // never reach the LineWriter.
            server.OutputDataReceived += (sender, e) => { };
            server.BeginOutputReadLine();
            // Tries port 80 on loopback every 200 ms. The filter catches failures only while tries
            // < 100, so after 100 failures (about 20 seconds of sleeping) the next SocketException
            // escapes to the caller.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 80).Close();
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void StopServer()
        {
            // Waiting for the exit means the test's next calls run after the process is gone.
            server.Kill();
            server.WaitForExit();
        }

        // a line the launcher printed, once it has printed it
        public string Printed(string prefix, int seconds = 30)
        {
            // Blocks until some printed line starts with prefix, then removes and returns it.
            // After seconds it throws TimeoutException.
            return output.Take(prefix, seconds);
        }

        // the script that calls callback, once the launcher has run it
        public string Script(string callback, int seconds = 30)
        {
            // For example, Script("onLogin") waits for a line starting "script: onLogin(".
            return output.Take("script: " + callback + "(", seconds);
        }

        // the JSON that a script hands to its callback, as a string literal of JavaScript
        public static JToken Answer(string script)
        {
            // Trace for "script: onX('{\"a\":1}')": the first Substring gives "'{\"a\":1}')".
            // Substring(1, LastIndexOf(')') - 2) then drops the opening quote, the closing quote
            // and the parenthesis, which leaves {\"a\":1}. Regex.Unescape turns \" back into
            // quotes before parsing. This only works when the callback's single argument is a
            // quoted literal.
            var literal = script.Substring(script.IndexOf('(') + 1);
            literal = literal.Substring(1, literal.LastIndexOf(')') - 2);
            return JToken.Parse(Regex.Unescape(literal));
        }

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            // The condition is checked first, so the assertion only runs on a miss. A condition
            // that turns true before the deadline ends the wait with no failure, and exceptions
            // thrown by the condition propagate.
            for (var until = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
            {
                Assert.True(DateTime.Now < until, "waited in vain");
            }
        }

        public static void ResetSingleton(Type type)
        {
            // Sets the private static field named instance to null. Tests call this after changing
            // state so that what they read next is not served by the object that field held.
            type.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        // forgets Games' settings in memory and loads them again from the registry
        public static void ReloadGames()
        {
            // The private static games dictionary is read as a non-generic IDictionary, and its
            // second type argument is the settings type. Each value is replaced by a new instance
            // made with that type's parameterless constructor, so only what LoadFromRegistry
            // restores remains. The keys are copied into an ArrayList first because changing
            // values while enumerating Keys would break the enumeration.
            var games = (IDictionary)typeof(Games).GetField("games", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var settingsType = games.GetType().GetGenericArguments()[1];
            foreach (var key in new ArrayList(games.Keys))
            {
                games[key] = Activator.CreateInstance(settingsType);
            }
            Games.LoadFromRegistry();
        }

        public static string TempFolder()
        {
            // Each call makes a new, unique folder. The trailing separator lets callers append
            // file names with +.
            var path = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path + Path.DirectorySeparatorChar;
        }

        public void Dispose()
        {
            // ExitThread must run on the window's thread to end its message loop, so it goes
            // through Invoke.
            StopServer();
            Form.Invoke(new Action(() => Application.ExitThread()));
        }

        /// <summary>
        /// TextWriter's other Write overloads end up in Write(char), so overriding that one method
        /// captures every print. Complete lines wait in lines until Take removes them, and an
        /// unfinished line stays in current.
        /// </summary>
        private class LineWriter : TextWriter
        {
            private readonly List<string> lines = new List<string>();
            private readonly StringBuilder current = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (lines)
                {
                    if (value == '\n')
                    {
                        // TrimEnd makes "\r\n" and "\n" endings give the same line. PulseAll wakes
                        // every waiting Take so each one checks the new line.
                        lines.Add(current.ToString().TrimEnd('\r'));
                        current.Clear();
                        Monitor.PulseAll(lines);
                    }
                    else
                    {
                        current.Append(value);
                    }
                }
            }

            /// <summary>
            /// Monitor.Wait releases the lock while waiting and returns on a pulse or at the
            /// timeout. The loop then searches again and recomputes the time left, so a pulse for
            /// an unrelated line does not end the wait early.
            /// </summary>
            public string Take(string prefix, int seconds)
            {
                var until = DateTime.Now.AddSeconds(seconds);
                lock (lines)
                {
                    while (true)
                    {
                        // The earliest matching line wins, so identical prints are taken in the
                        // order they were printed. Lines that match no prefix stay for later
                        // calls.
                        var index = lines.FindIndex(line => line.StartsWith(prefix));
                        if (index >= 0)
                        {
                            var line = lines[index];
                            lines.RemoveAt(index);
                            return line;
                        }
                        var left = until - DateTime.Now;
                        if (left <= TimeSpan.Zero)
                            throw new TimeoutException("nothing printed starting with " + prefix);
                        Monitor.Wait(lines, left);
                    }
                }
            }
        }
    }

    /// <summary>
    /// xUnit creates one LauncherFixture for all classes marked [Collection("launcher")] and runs
    /// their tests one after another. All tests share one window and one server, and state left by
    /// one test is visible to the next.
    /// </summary>
    [CollectionDefinition("launcher")]
    public class LauncherCollection : ICollectionFixture<LauncherFixture>
    {
    }
}
