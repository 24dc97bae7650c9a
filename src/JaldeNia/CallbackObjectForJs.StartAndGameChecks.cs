/*
 * Exposes methods that the embedded browser's JavaScript calls to read free disk space and a
 * game's download size, to check game files, to fetch and order game accounts, to claim daily
 * rewards and to change the game server. Most of these methods start a new thread, do their server
 * or disk work there, and report back by running the JavaScript function whose name the caller
 * passed, through Form1.chromeBrowser.ExecuteScriptAsync. Results therefore arrive asynchronously,
 * and the C# method itself returns before they exist. The constructor logs launcher and OS
 * details, sends a "start_launcher" analytics event and schedules a delayed check for an unwanted
 * installed program. Shared state lives in static fields of Form1 (the browser, the master account
 * email and the selected game server) and in the Settings singleton (session id, language and
 * analytics client id).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CefSharp;
using CefSharp.WinForms;
using RestSharp;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using System.Threading;
using Ionic.Zip;
using static JaldeNia.Games;
using Ionic.Zlib;
using System.Threading.Tasks;
using System.Net;

namespace JaldeNia {
    public partial class CallbackObjectForJs {
        private readonly Form1 _form;
        /// <summary>
        /// Static, so every instance of this class sees the same download task.
        /// </summary>
        public static Task MainDownloadTask;
        private CancellationTokenSource ctsDownload;
        private TimeSpan updateDuration;
        private DateTime lastSpeedCalculateTime;
        private long lastProcessedSizeForSpeedCalc;

        /// <summary>
        /// The helper's result is multiplied by 1024*1024 and quoted, so the callback receives a
        /// string. For example, a helper result of 2 reaches JavaScript as '2097152'.
        /// </summary>
        public void getFreeSpace(string drive, string callback_function) {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), drive, callback_function);
            Thread myThread = new Thread(delegate () {
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + (userFunctions.get_free_space(drive) * 1024d * 1024d).ToString() + "')");
            });
            myThread.Start();
        }

        /// <summary>
        /// Asks the server for the game's full file list and sums the "size" field of every entry.
        /// For example, sizes "100" and "250" give '350'. Any failure calls the callback with an
        /// empty string: an unknown game name, unparsable JSON, or a missing file array.
        /// </summary>
        public void getGameSize(string gameName, string callback_function) {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), gameName, callback_function);
            Thread myThread = new Thread(delegate () {
                try {
                    // The name match ignores case, so "GAMENAME" and "gamename" resolve to the
                    // same enum value.
                    Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);

                    double gameSize = 0;

                    JObject responseFromServerJson = JObject.Parse(serverRequest.makeRequest((JObject.FromObject(new serverRequest.list_game_files_request() { game = gameType.ToString(), version = "0", mode = "get_files", is_release = 0, hwid = userFunctions.getHardwareUid() })).ToString(Formatting.None), serverRequest.get_game_update, gameType.ToString() + "_list_of_files"));

                    // Code "2" only shows the session-expired alert; execution still goes on to
                    // read the file array. Without that array, the foreach throws and the catch
                    // sends the empty result.
                    if ((string)responseFromServerJson["code"] == "2") {
                        Form1.chromeBrowser.ExecuteScriptAsync("showSessionExpiredAlert()");
                    }

                    dynamic filesArray = responseFromServerJson["result_json_files_arr"];
                    foreach (var file in filesArray) {
                        // Each size arrives as a string and is converted to a long before it is
                        // added, so a non-numeric size throws into the catch.
                        gameSize += Convert.ToInt64((string)file.size);
                    }

                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + gameSize.ToString() + "')");

                } catch (Exception exception) {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), exception);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('')");
                }
            });
            myThread.Start();
        }


        /// <summary>
        /// Builds or reuses a persistent analytics client id, writes a structured log entry with
        /// hardware details, then posts the event from a background thread. Failures in either
        /// stage are logged and swallowed, so callers are never interrupted.
        /// </summary>
        private void send_ga(string ga_string, string email = "") {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), ga_string, email);

            try {
                Regex rgx = new Regex(@"^GA\d\.\d\.\d{10}\.\d{10}");
                // A stored id that is empty or does not match "GA" + digit + "." + digit + "." +
                // 10 digits + "." + 10 digits is replaced. The new id is saved in Settings, so
                // later calls reuse it.
                if (Settings.Instance().GA == "" || !rgx.IsMatch(Settings.Instance().GA)) {
                    int rnd = 0;
                    Random r = new Random();
                    string ga = "GA1.2.";
                    for (int i = 1; i <= 10; i++) {
                        rnd = r.Next(0, 9);
                        ga = ga + rnd.ToString();
                    }
                    ga = ga + ".";
                    for (int i = 1; i <= 10; i++) {
                        rnd = r.Next(0, 9);
                        ga = ga + rnd.ToString();
                    }

                    Settings.Instance().GA = ga;
                }

                // An event sent without an email is attributed to the master account, if one is
                // known.
                if (email == "" && Form1.master_account_email != "") {
                    email = Form1.master_account_email;
                }

                Serilog.Log.Information(JsonConvert.SerializeObject(new { d = ga_string, v = Form1.current_version_launcher, el = email, hwid = userFunctions.getHardwareUid(), cid = Settings.Instance().GA, os_name = UHWID.WindowsId.OSName, os_arch = UHWID.WindowsId.OSArchitecture, hw_brand = UHWID.HardwareInfo.Manufacturer, cpu_name = UHWID.HardwareInfo.CpuName, cpu_speed = UHWID.HardwareInfo.CpuMaxSpeed, cpu_cores = UHWID.HardwareInfo.CpuCores, ram_mb = UHWID.HardwareInfo.TotalPhysicalMemoryMB, videocard_name = UHWID.HardwareInfo.VideocardName, videocard_ram = UHWID.HardwareInfo.VideocardRamMB, videocard_resolution = UHWID.HardwareInfo.VideocardResolution }));
            } catch (Exception ex) {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            Thread myThread = new Thread(delegate () {
                // Drops the six-character prefix "GA1.2.". For example,
                // "GA1.2.1234567890.0987654321" gives the client id "1234567890.0987654321".
                string clientid = Settings.Instance().GA.Substring(6);
                string ga_request = "v=1&" +
                "tid=UA-XXXXXXXXX-X&" +
                "cid=" + clientid + "&" +
                "t=event&" +
                "ec=fenlator&" +
                "ea=" + ga_string + "&" +
                "hwid=" + userFunctions.getHardwareUid() + "&" +
                "version=" + Form1.current_version_launcher.ToString();
                // Of all the values in this request, only the email passes through
                // Uri.EscapeDataString.
                if (email != "") {
                    ga_request = ga_request + "&el=" + Uri.EscapeDataString(email);
                }

                try {
                    Logger.Debug("Отправляем гугланалитику, " + "https://www.google-analytics.com/collect?" + ga_request);

                    // The same form-encoded string goes both in the URL query and in the POST
                    // body.
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.google-analytics.com/collect?" + ga_request);
                    string data = ga_request;
                    var bytes = Encoding.ASCII.GetBytes(data);
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                    httpWebRequest.ContentLength = bytes.Length;
                    // Caps the request at 6000 ms, so a slow endpoint ends in the catch instead of
                    // holding the thread.
                    httpWebRequest.Timeout = 6000;
                    httpWebRequest.UserAgent = "RestSharp/106.11.4.0";
                    using (var stream = httpWebRequest.GetRequestStream()) {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream())) {
                        var responseString = reader.ReadToEnd();
                        responseString = "";
                        Logger.Debug("Получаем ответ от google аналитики, " + responseString);
                    }
                } catch (Exception ex) {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            });
            myThread.Start();
        }

        /// <summary>
        /// The 5-second delay lets the constructor return at once, and gives the browser time to
        /// load a page before its address is checked. Because this is async void, callers get no
        /// task to observe, so every exception is caught inside.
        /// </summary>
        private async void WebCompanionValidate() {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod());
            try {
                await Task.Delay(5000);

                if (Form1.chromeBrowser == null) {
                    return;
                }

                // No warning appears while the login page (an address containing "auth.html") is
                // shown.
                if (!Form1.chromeBrowser.Address.Contains("auth.html")) {
                    if (userFunctions.detectWebCompanion()) {
                        try {
                            // Only the ru language gets the Russian text; every other language
                            // setting gets the English one.
                            if (Settings.Instance().Lang == Settings.Language.ru) {
                                Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('На вашем компьютере обнаружен установленный Lavasoft Web Companion. Данное программное обеспечение классифицируется как потенциально опасное для вашего компьютера, а также может вызвать проблемы в работе лаунчера. Настоятельно рекомендуем вам удалить его и перезапустить лаунчер.')");
                            } else {
                                Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('Lavasoft Web Companion installed on your computer.This software has been classified as potentially harmful to your computer and may also cause problems with the launcher.We strongly recommend that you uninstall it and restart the launcher.')");
                            }

                        } catch (Exception e) {
                            Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), e);
                        }
                    }
                }

            } catch (Exception ex) {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

        }

        /// <summary>
        /// Progress data for the frontend, starting with a remaining time of "00:00:00".
        /// </summary>
        private FrontendAPI.get_game_load_percent get_game_load_percent = new FrontendAPI.get_game_load_percent() { time_left = "00:00:00" };

        /// <summary>
        /// The constructor only stores the form and starts fire-and-forget work. The analytics post
        /// and the companion check both finish after it returns.
        /// </summary>
        public CallbackObjectForJs(Form1 form) {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod());
            _form = form;

            try {
                Logger.Debug("Launcher ver: " + Form1.current_version_launcher.ToString() + ", os: " + UHWID.WindowsId.OSName + ", arch:" + UHWID.WindowsId.OSArchitecture);
                send_ga("start_launcher");

                WebCompanionValidate();
            } catch (Exception ex) {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Both enum names are parsed on the calling thread. A bad game or mode name is logged by
        /// the outer catch, and no thread is started.
        /// </summary>
        public void checkFiles(string gameName, string mode) {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), gameName, mode);

            try {
                Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);
                fenlator.GameCheckMode gCheckMode = (fenlator.GameCheckMode)Enum.Parse(typeof(fenlator.GameCheckMode), mode, true);

                Thread myThread = new Thread(delegate () {
                    try {
                        // A missing game folder marks the game as needing installation. The method
                        // then returns without running the check and without sending a
                        // notification.
                        if (!System.IO.Directory.Exists(Games.GamePath(gameType))) {
                            Games.Status(gameType, Games.GameStatus.needinstall);
                            return;
                        }
                        GameStatus oldStatus = Games.Status(gameType);

                        start_game_check(gameType, gCheckMode);

                        // The frontend is notified only when start_game_check changed the game's
                        // status. For example, a status that goes from installed to needing an
                        // update triggers showGameUpdateNotification with the game name.
                        if (Games.Status(gameType) != oldStatus) {
                            Form1.chromeBrowser.ExecuteScriptAsync("showGameUpdateNotification('" + gameType.ToString() + "')");
                        }
                    } catch (Exception exception) {
                        Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), exception);
                    }
                });
                myThread.Start();
            } catch (Exception ex) {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        public string getMasterAccount() {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod());
            return Form1.master_account_email;
        }

        /// <summary>
        /// The session id is sent in two cookies, session_id and id_mw. The server's raw response
        /// is handed to the callback as one JavaScript string literal. If the request throws, the
        /// callback is never called.
        /// </summary>
        public void giveDailyRewards(int day, string callback_function) {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), day, callback_function);
            Thread myThread = new Thread(delegate () {
                JObject responseFromServerJson = JObject.Parse("{}");

                try {
                    string responseFromServer = "";
                    var request = new RestRequest("app/give_daily_rewards");
                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());
                    request.AddParameter("day", day);
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    responseFromServer = serverRequest.makeApiRequest(request);

                    Logger.Debug("give_daily_rewards, " + responseFromServer);

                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToJsStringLiteral(responseFromServer) + ")");
                } catch (Exception ex) {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            });
            myThread.Start();
        }

        /// <summary>
        /// Returns the account names for a game. Accounts with launch history come first, newest
        /// launch first, and the rest follow in the server's order. For example, with server
        /// accounts [a, b, c], b launched yesterday and c today, the result is [c, b, a].
        /// </summary>
        public void getGameAccounts(string gameName, string callback_function) {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), gameName, callback_function);
            Thread myThread = new Thread(delegate () {
                List<string> order_accounts_list = new List<string>();
                string responseFromServer = "";
                try {
                    var request = new RestRequest("app/refresh_accounts");
                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());
                    request.AddParameter("temp", "");
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    request.AddParameter("sid", Form1.global_game_server);
                    responseFromServer = serverRequest.makeApiRequest(request, gameName + "_accounts");

                    // A response containing "status":"danger" is treated as an expired session.
                    // The user is shown a message and sent back to login, and the callback is not
                    // called.
                    if (responseFromServer.Contains("\"status\":\"danger\"")) {
                        Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('Ваша сессия истекла, пожалуйста, авторизуйтесь повторно!')");
                        Thread.Sleep(3);
                        exit_to_login();
                        return;
                    }
                    // An empty response skips the ordering, so the callback receives an empty JSON
                    // array.
                    if (!responseFromServer.Equals("")) {
                        dynamic accounts = JObject.Parse(responseFromServer);

                        // The account names are the property keys of user_data.account, in the
                        // order the server returned them.
                        List<string> accounts_list = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(((JObject)accounts.user_data.account).ToString()).Keys.ToList();
                        Games.GameType game = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);

                        // Removing each matched name from accounts_list stops it being added
                        // twice. Duplicate history entries for the same account and history for
                        // accounts the server no longer lists are both skipped.
                        foreach (GameAccountHistories.GameAccountHistory account in GameAccountHistories.Instance().getAll(game).OrderByDescending(ct => ct.LastRunGame)) {
                            if (accounts_list.Exists(acc => acc == account.GameAccount)) {
                                order_accounts_list.Add(account.GameAccount);
                                accounts_list.Remove(account.GameAccount);
                            }
                        }
                        order_accounts_list.AddRange(accounts_list);
                    }
                } catch (Exception ex) {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex, responseFromServer);
                }

                // Runs after the try as well, so after a parsing failure the callback still gets
                // the list built so far, which is empty when parsing failed before ordering.
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToJsStringLiteral(JsonConvert.SerializeObject(order_accounts_list)) + ")");
            });
            myThread.Start();
        }

        /// <summary>
        /// The global server is changed right away on the calling thread, before the server
        /// confirms it. Later calls such as getGameAccounts already send the new sid.
        /// </summary>
        public void setServer(string server, string callback_function, string game = "") {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), server, callback_function, game);
            Form1.global_game_server = server;

            Thread thread = new Thread(delegate () {
                try {
                    var request = new RestRequest("app/server_change");
                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());
                    request.AddParameter("set_sid", Form1.global_game_server);
                    // The server's reply is not examined. Once the request returns, the callback
                    // runs with no arguments; if the request throws, the callback is skipped.
                    serverRequest.makeApiRequest(request);

                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "()");
                } catch (Exception ex) {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            });
            thread.Start();
        }
    }
}
