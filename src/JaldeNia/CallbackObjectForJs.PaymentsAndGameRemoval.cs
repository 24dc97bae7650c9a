/*
 * Lets the embedded browser page start payments and in-game purchases, uninstall a game, load
 * content templates and poll download progress. Payment and purchase calls build a RestSharp
 * request that carries the session cookies, launcher keys and hardware id. They run it on a new
 * background thread and pass the raw response body to a named JavaScript function through
 * ExecuteScriptAsync. Game removal gets the game's file list from the update server, deletes those
 * files while reporting a percentage to the page, prunes empty folders and marks the game as
 * needing install. The progress reader uses the per-game size dictionaries and speed-tracking
 * fields, which are filled outside these methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Serilog;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        /// <summary>
        /// Returns at once, because the work runs on its own thread. The page hears back only
        /// through callback_function, and if the response carries a location, a redirect page is
        /// written to disk and opened.
        /// </summary>
        public void makePayment(string payment_method, string summ, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), payment_method, summ, callback_function);

            var thread = new Thread(() =>
            {
                try
                {
                    var body = "";
                    var request = new RestRequest("app/checkout");

                    // Both cookies get the same SessionId value.
                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());

                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());

                    request.AddParameter("sum", summ);
                    request.AddParameter("payment_method", payment_method);
                    request.AddParameter("type", 1);
                    request.AddParameter("sid", Form1.global_game_server);
                    body = serverRequest.makeApiRequest(request);

                    // An empty response ends the call here, so the page callback is not invoked
                    // and no redirect happens.
                    if (body.Equals("")) return;

                    // JsonConvert.ToString quotes and escapes the body, so the page gets it as one
                    // string argument; a body of {"a":1} becomes callback("{\"a\":1}").
                    var resultCall = callback_function + "(" + JsonConvert.ToString(body) + ")";

                    Form1.chromeBrowser.ExecuteScriptAsync(resultCall);


                    // Parsing happens after the callback has been queued, so a non-JSON body still
                    // reaches the page before the parse throws and the catch logs it.
                    dynamic result = JObject.Parse(body);
                    var uriLocation = (string) result.location;
                    var extra_params = result.post;

                    if (uriLocation == null || uriLocation.Equals(""))
                        return;

                    // A post object in the response means the target expects those fields by POST,
                    // so an auto-submitting form is built; without it a plain script navigation is
                    // enough.
                    if (extra_params != null)
                    {
                        var html = "<html><head><title>Redirecting...</title></head><body>";
                        html += "<form action='" + uriLocation + "' id='redirect_form' method='POST'>";

                        if (extra_params != null)
                            foreach (var param in extra_params)
                                html += "<input type='hidden' name='" + (string) param.Name + "' value='" +
                                        (string) param.Value + "'>";

                        // The form is submitted by script after 200 ms instead of by the user.
                        html +=
                            "</form><script>setTimeout(function() {document.getElementById('redirect_form').submit()},200)</script>";

                        // The redirect page goes in a temp folder beside the executable, and both
                        // branches write the same htm_redirect.html, so each payment overwrites
                        // the previous page before its path is passed to openLink.
                        Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"\temp\");
                        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"\temp\htm_redirect.html", html);

                        userFunctions.openLink(AppDomain.CurrentDomain.BaseDirectory + @"\temp\htm_redirect.html");
                    } else
                    {
                        var html = "<html><head><title>Redirecting...</title></head><body>";
                        html += "<script>setTimeout(function() {window.location.href='" + uriLocation +
                                "'},200)</script></body>";

                        Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"\temp\");
                        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"\temp\htm_redirect.html", html);

                        userFunctions.openLink(AppDomain.CurrentDomain.BaseDirectory + @"\temp\htm_redirect.html");
                    }
                    
                } catch (Exception e)
                {
                    // If an exception is thrown before the callback step, the page receives no
                    // reply at all.
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            });

            thread.Start();
        }

        /// <summary>
        /// Same threaded request pattern as makePayment, but there is no empty-body check and no
        /// redirect; the callback gets whatever body came back, even an empty one, as callback("").
        /// </summary>
        public void buyInGame(string count, string account_name, string char_name, int type_id, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), count, account_name, char_name,
                type_id, callback_function);

            var thread = new Thread(() =>
            {
                try
                {
                    var body = "";
                    var request = new RestRequest("app/buy_in_game_currency");

                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());

                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());

                    request.AddParameter("count", count);
                    request.AddParameter("account_name", account_name);
                    request.AddParameter("char_name", char_name);
                    request.AddParameter("type_id", type_id);
                    request.AddParameter("sid", Form1.global_game_server);
                    body = serverRequest.makeApiRequest(request);

                    var resultCall = callback_function + "(" + JsonConvert.ToString(body) + ")";
                    Form1.chromeBrowser.ExecuteScriptAsync(resultCall);
                } catch (Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            });

            thread.Start();
        }

        /// <summary>
        /// Walks the folder tree and deletes files whose names contain ".tmp", "$" or "~" anywhere,
        /// not only as an extension; "a.tmp.bak" matches too.
        /// </summary>
        private void deleteTempFiles(string folder)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), folder);

            try
            {
                var directory_info = new DirectoryInfo(folder);
                // The subfolder list is read before any deletion so the recursion below walks the
                // folders that existed at the start.
                var directories = directory_info.GetDirectories();

                foreach (var file_info in directory_info.GetFiles())
                {
                    if (file_info.Name.Contains(".tmp"))
                    {
                        // Attributes are reset to Normal first so read-only files can be deleted.
                        File.SetAttributes(file_info.FullName, FileAttributes.Normal);
                        file_info.Delete();
                    }
                    else if (file_info.Name.Contains("$"))
                    {
                        File.SetAttributes(file_info.FullName, FileAttributes.Normal);
                        file_info.Delete();
                    }
                    else if (file_info.Name.Contains("~"))
                    {
                        File.SetAttributes(file_info.FullName, FileAttributes.Normal);
                        file_info.Delete();
                    }
                }

                // Each recursive call catches its own exceptions, so a failure in one subfolder
                // stops that subfolder's walk but not its siblings.
                foreach (var dir in directories)
                    deleteTempFiles(dir.FullName);
            } catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Depth-first: children are pruned before their parent is checked, so a chain of folders
        /// that become empty is removed bottom-up. If a\b is empty and a holds only b, b goes first
        /// and then a. The start folder itself is never deleted, and exceptions are not caught
        /// here.
        /// </summary>
        private static void removeEmptyDirs(string startLocation)
        {
            foreach (var directory in Directory.GetDirectories(startLocation))
            {
                removeEmptyDirs(directory);
                if (Directory.GetFiles(directory).Length == 0 &&
                    Directory.GetDirectories(directory).Length == 0)
                    Directory.Delete(directory, false);
            }
        }

        public void removeGame(string gameName, string callback_function_percent, string callback_function_done)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameName, callback_function_percent, callback_function_done);

            try
            {
                // The name is matched to the enum ignoring case; an unknown name throws into the
                // outer catch, which only logs, so neither page callback is called.
                var gameType = (Games.GameType) Enum.Parse(typeof(Games.GameType), gameName, true);

                var thread = new Thread(() =>
                {
                    dynamic result_files = null;

                    var post = new serverRequest.list_game_files_request
                    {
                        game = gameType.ToString(),
                        version = "1",
                        mode = "get_files",
                        is_release = 0,
                        hwid = userFunctions.getHardwareUid()
                    };

                    var response =
                        serverRequest.makeRequest(JObject.FromObject(post).ToString(Formatting.None),
                            serverRequest.get_game_update, gameType + "_deleted_files");

                    // Every path is built first, then deleted, so a malformed list fails before
                    // any file is touched.
                    var files_for_delete = new List<FileInfo>(10000);

                    try
                    {
                        result_files = JObject.Parse(response)["result_json_files_arr"];

                        // local_name is appended to the game path by plain concatenation, so the
                        // separator must come from one of the two.
                        foreach (var game_file in result_files)
                            files_for_delete.Add(
                                new FileInfo(Games.GamePath(gameType) + game_file.local_name)); // fetch files list 

                        uint count = 0;

                        foreach (var file in files_for_delete)
                        {
                            // Files already missing are skipped but still counted toward the
                            // percentage.
                            if (file.Exists) file.Delete();
                            // The percent is taken before count is incremented, so it reports
                            // files finished before this one. With 4 files the page gets 0, 25,
                            // 50, 75, and completion comes only through the done callback. An
                            // empty list skips the loop and so never divides.
                            var percent = Math.Round(count * 100d / files_for_delete.Count, 2);

                            Form1.chromeBrowser.ExecuteScriptAsync(callback_function_percent + "(" + percent + ")");
                            count++;
                        }

                        // Pruning runs while the game path is still set, since the path is cleared
                        // just below.
                        removeEmptyDirs(Games.GamePath(gameType));

                        Games.Status(gameType, Games.GameStatus.needinstall);
                        Games.GamePath(gameType, null);

                        // A parse, delete or pruning failure goes to the catch instead, which
                        // sends 'error' to the same done callback.
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function_done + "('done')");
                    } catch (Exception e)
                    {
                        Logger.Exception(MethodBase.GetCurrentMethod(), e);
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function_done + "('error')");
                    }
                });

                // The deleting status is set before the thread starts, so it is in place by the
                // time the background work begins.
                Games.Status(gameType, Games.GameStatus.deleting);
                thread.Start();
            } catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Counts files in the whole tree; a missing directory throws to the caller, as there is no
        /// catch here.
        /// </summary>
        public int getCountFiles(string directory)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), directory);
            return Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories).Length;
        }

        /// <summary>
        /// Reads content-templates\&lt;game&gt;-content.txt. A missing or empty file falls back to
        /// default-content.txt, which must exist or this method throws.
        /// </summary>
        public string getGameContentBlock(string game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);

            var template = AppDomain.CurrentDomain.BaseDirectory + @"\content-templates\" + game + "-content.txt";
            var content = File.Exists(template) ? File.ReadAllText(template) : "";

            if (content == "")
                content =
                    File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + @"\content-templates\default-content.txt");

            return content;
        }

        public void exit_to_login()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            Form1.chromeBrowser.Load("localfolder://testlauncher/auth.html");
        }

        /// <summary>
        /// Builds the JSON progress snapshot for one game and returns "" if anything throws, such
        /// as a game missing from one of the dictionaries.
        /// </summary>
        private string getGameLoadPercent(Games.GameType gameType)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameType);

            var result_json = "";

            try
            {
                // Processed bytes are clamped to the total so the percent never passes 100.
                if (processed_size[gameType] > total_size[gameType])
                    processed_size[gameType] = total_size[gameType];

                double percent;
                try
                {
                    percent = Math.Round(processed_size[gameType] * 100d / total_size[gameType], 2);
                } catch (Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                    // If the percent computation throws, 0.1 is reported instead.
                    percent = 0.1;
                }

                var currentTime = DateTime.Now - lastSpeedCalculateTime;

                // Speed is recalculated only once updateDuration has passed and progress has grown
                // since the last sample; otherwise the earlier speed and time left are reported
                // again.
                if (currentTime >= updateDuration && processed_size[gameType] > lastProcessedSizeForSpeedCalc)
                {
                    // Bytes per second divided by 1024 twice and times 8 gives megabits per
                    // second: 10,485,760 bytes in 2 s is 5 MB/s, reported as 40.
                    get_game_load_percent.speed = Convert.ToDouble(
                        (float) (processed_size[gameType] - lastProcessedSizeForSpeedCalc) / currentTime.TotalSeconds /
                        1024d / 1024d * 8d);

                    lastProcessedSizeForSpeedCalc = processed_size[gameType];
                    lastSpeedCalculateTime = DateTime.Now;

                    // Remaining megabytes divided by speed/8 (back to MB/s) gives seconds; 50 MB
                    // left at 40 gives 10 seconds.
                    var timeleft = new TimeSpan(0, 0,
                        Convert.ToInt32((total_size[gameType] - processed_size[gameType]) / 1024f / 1024f /
                                        (get_game_load_percent.speed / 8)));

                    if (timeleft.TotalSeconds < 50)
                        updateDuration = new TimeSpan(0, 0, 2);

                    get_game_load_percent.time_left = timeleft.ToString();
                } else if (processed_size[gameType] == total_size[gameType])
                {
                    get_game_load_percent.speed = 0;
                    get_game_load_percent.time_left = TimeSpan.Zero.ToString();
                }

                get_game_load_percent.percent = percent;
                get_game_load_percent.bytes_downloaded = processed_size[gameType];
                get_game_load_percent.bytes_total = total_size[gameType];
                get_game_load_percent.files_left = files_left[gameType];

                if (get_game_load_percent.bytes_downloaded < 0 ||
                    get_game_load_percent.bytes_downloaded > get_game_load_percent.bytes_total)
                    get_game_load_percent.bytes_downloaded = 0;

                // get_game_load_percent is one shared object overwritten on each call and
                // serialized without indentation.
                result_json = JObject.FromObject(get_game_load_percent).ToString(Formatting.None);
            } catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return result_json;
        }
    }
}
