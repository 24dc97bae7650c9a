/*
 * Lets a page in the embedded Chromium browser fetch server, account, currency and balance data
 * from a web API, and read or write launcher settings. Each network method starts a new thread and
 * builds a RestRequest carrying the launcher key, secret key, hardware id and language cookie.
 * Some also add session cookies and the selected server id from Form1.global_game_server. The
 * request goes to serverRequest.makeApiRequest, and the reply comes back by running
 * callback_function(literal) in Form1.chromeBrowser. Settings accessors read and write the shared
 * Settings.Instance() object synchronously, and per-game values go through Games.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using RestSharp;
using CefSharp;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace JaldeNia {
    public partial class CallbackObjectForJs {
        /// <summary>
        /// Reports the server whose id equals Form1.global_game_server as a single-line JSON object
        /// with id and name. The server list is read as three nested levels: game, then chronicle,
        /// then objects keyed by server id. The method returns at once and the page gets the answer
        /// only through callback_function.
        /// </summary>
        public void getCurrentServer(string callback_function) {
            Logger.Method(MethodBase.GetCurrentMethod(), callback_function);

            // The request runs off the calling thread, so the browser call into this object is not
            // blocked while the API responds.
            Thread t = new Thread(() => {
                string result = "";

                try {
                    //Send API request          
                    string status = "";
                    RestRequest request = new RestRequest("app/get_server_list");
                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    result = serverRequest.makeApiRequest(request, "list_of_servers");

                    // An empty reply skips the lookup, so status stays "" and the callback below
                    // receives an empty string literal.
                    if (result != "") {
                        dynamic jsonObject = JObject.Parse(result);
                        JaldeNia.FrontendAPI.get_current_server current_server = new JaldeNia.FrontendAPI.get_current_server();
                       
                        // Example: with the reply {"g":{"c":{"13":{"name":"X"}}}} and
                        // global_game_server "13", the inner test matches key "13" and name
                        // becomes "X". If no key matches, name keeps its default. If several keys
                        // match, the last one visited wins.
                        foreach (var game in jsonObject) {
                            foreach (var chronicle in game.Value) {
                                foreach (var server in chronicle.Value) {
                                    if (Form1.global_game_server == (string)server.Name) {
                                        current_server.name = server.Value.name;
                                    }
                                }
                            }
                        }

                        // The id is copied from the global selection whether or not a matching
                        // server was found, so the page can still tell which server is selected.
                        current_server.id = Form1.global_game_server;
                        status = JObject.FromObject(current_server).ToString(Formatting.None);
                    }

                    // Reached on every path that does not throw, including the empty-reply case.
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToJsStringLiteral(status) + ")");
                 
                } catch (Exception e) {
                    // Catches parse failures and replies whose levels are not objects, and logs
                    // the raw reply text alongside the exception.
                    Logger.Exception(MethodBase.GetCurrentMethod(), e, result);
                    // The page still gets a call, with '' as the argument, so it is not left
                    // waiting after a failure.
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToJsStringLiteral("") + ")");
                }
            });
            t.Start();               
        }

        /// <summary>
        /// Sends no session cookies and forwards the raw reply text to the callback unchanged,
        /// including an empty string when the API gives nothing back.
        /// </summary>
        public void getInGameCurrency(string callback_function) {
            Logger.Method(MethodBase.GetCurrentMethod(), callback_function);

            Thread t = new Thread(() => {
                string result = "";

                // get in-game currency
                RestRequest request = new RestRequest("app/get_in_game_currency");
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", userFunctions.getHardwareUid());
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                result = serverRequest.makeApiRequest(request, "get_in_game_currency2");

                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToJsStringLiteral(result) + ")");
            });
            t.Start();
        }

        /// <summary>
        /// Fetches the server list without session cookies and passes the reply text to
        /// callback_function as one string argument.
        /// </summary>
        public void getListServers(string callback_function) {
            Logger.Method(MethodBase.GetCurrentMethod(), callback_function);

            Thread t = new Thread(() => {
                string result = "";

                // get list of servers
                RestRequest request = new RestRequest("app/get_server_list");
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", userFunctions.getHardwareUid());
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                result = serverRequest.makeApiRequest(request, "get_list_servers2");

                // set default
                if (result == "") {
                    result=@"eyJsaW5lYWdlMiI6eyJyZW1hc3RlciI6eyIxMyI6eyJuYW1lIjoiTDJSOiBVbml0ZWQiLCJyYXRlIjoxLCJoaWRlIjoxLCJpY29uIjoxLCJpbWciOiJcL3RlbXBsYXRlXC9zaXRlXC92YWxoYWxsYS1hZ2VcL2ltZ1wvc2VydmVycy0yLnBuZyIsImxpbmsiOm51bGwsImNocm9uaWNsZSI6InJlbWFzdGVyIiwiZGVzY3JpcHRpb24iOiJcdTA0MTNcdTA0M2JcdTA0MzBcdTA0MzJcdTA0MzAgIiwiZGF0ZSI6IjIwMTktMDMtMDEiLCJ0aW1lIjoiMjA6MDAiLCJ0aW1lX3pvbmUiOiIrMyJ9LCIxNCI6eyJuYW1lIjoiTDJSOiBOZXciLCJyYXRlIjoxLCJoaWRlIjoxLCJpY29uIjoxLCJpbWciOiJcL3RlbXBsYXRlXC9zaXRlXC92YWxoYWxsYS1hZ2VcL2ltZ1wvc2VydmVycy0xLnBuZyIsImxpbmsiOm51bGwsImNocm9uaWNsZSI6InJlbWFzdGVyIiwiZGVzY3JpcHRpb24iOiJTdGFnZTogQS1HcmFkZSBbXHUwNDFkXHUwNDMwXHUwNDQ3XHUwNDMwXHUwNDNiXHUwNDMwXHUwNDQxXHUwNDRjIDE1IFx1MDQzY1x1MDQzMFx1MDQ0MFx1MDQ0Mlx1MDQzMCAyMDIxXSIsImRhdGUiOiIyMDIxLTAyLTI2IiwidGltZSI6IjIwOjAwIiwidGltZV96b25lIjoiKzMifX0sImd2ZSI6eyIxMDQiOnsibmFtZSI6Ikdsb3J5IFdvcmxkIC0gR3ZFIiwicmF0ZSI6MSwiaGlkZSI6MSwiaWNvbiI6MSwiaW1nIjoiXC90ZW1wbGF0ZVwvc2l0ZVwvdmFsaGFsbGEtYWdlXC9pbWdcL2dyYXBoLTMuanBnIiwibGluayI6bnVsbCwiY2hyb25pY2xlIjoiZ3ZlIiwiZGVzY3JpcHRpb24iOiJcdTA0MWVcdTA0NDJcdTA0M2FcdTA0NDBcdTA0NGJcdTA0NDJcdTA0MzhcdTA0MzUgMTQgXHUwNDNjXHUwNDMwXHUwNDRmIDIwMjEiLCJkYXRlIjoiMjAyMS0wNC0xNiIsInRpbWUiOiIyMDowMCIsInRpbWVfem9uZSI6IiszIn19fSwiZ3Rhc2EiOnsiZ3Rhc2EiOnsiMjEwIjp7Im5hbWUiOiJWYW5jZSBSUCIsInJhdGUiOm51bGwsImhpZGUiOjAsImljb24iOjEsImltZyI6IlwvdGVtcGxhdGVcL3NpdGVcL3ZhbGhhbGxhLWFnZVwvaW1nXC9zZXJ2ZXJzLTIucG5nIiwibGluayI6bnVsbCwiY2hyb25pY2xlIjoiZ3Rhc2EiLCJkZXNjcmlwdGlvbiI6IlZhbmNlIFJQIiwiZGF0ZSI6IjIyMjItMDItMjIiLCJ0aW1lIjoiMjI6MjIiLCJ0aW1lX3pvbmUiOiIrMyJ9fX19";
                }

                // After the fallback above, an empty reply has already been replaced, so this test
                // passes for any reply. A null reply also passes, because null is not equal to "",
                // and ToJsStringLiteral turns it into ''.
                if (result != "") {
                    string reformatted_result = ToJsStringLiteral(result);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function+"(" + reformatted_result + ")");
                }
            });
            t.Start();
        }

        /// <summary>
        /// Asks the refresh_accounts endpoint for the account list tied to the session and to the
        /// server in Form1.global_game_server. The raw reply goes to the callback.
        /// </summary>
        public void getChars(string game, string game_account, string callback_function) {
            Logger.Method(MethodBase.GetCurrentMethod(), game, game_account, callback_function);

            Thread t = new Thread(() => {
                string result = "";

                RestRequest request = new RestRequest("app/refresh_accounts");
                request.AddCookie("session_id", Settings.Instance().SessionId);
                request.AddCookie("id_mw", Settings.Instance().SessionId);
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", userFunctions.getHardwareUid());
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                request.AddParameter("temp", "");
                request.AddParameter("sid", Form1.global_game_server);
                // The label passed on is the game name joined to "char_accounts", so game "abc"
                // gives "abccharaccounts" with an underscore, "abcchar_accounts". The game_account
                // argument appears only in the log call above.
                result = serverRequest.makeApiRequest(request, game+ "char_accounts");
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function+"(" + ToJsStringLiteral(result) + ")");
            });
            t.Start();
        }

        /// <summary>
        /// Runs synchronously: it calls the page callback and also returns the version string to
        /// the caller. Here the version is wrapped in plain single quotes rather than going through
        /// ToJsStringLiteral.
        /// </summary>
        public string getLauncherInfo(string callback_function) {
            Logger.Method(MethodBase.GetCurrentMethod(), callback_function);

            Form1.chromeBrowser.ExecuteScriptAsync(callback_function+"('"+ Form1.current_version_launcher.ToString() + "')");           
            return Form1.current_version_launcher.ToString();
        }

        public void createGameAccount(string game, string login, string password, bool masterAccount, string prefix, string callback_function) {
            // The password is written to the log as "***" so it never appears in log output.
            Logger.Method(MethodBase.GetCurrentMethod(), game, login, "***", masterAccount, prefix, callback_function);

            Thread t = new Thread(() => {
                // The stored master password is read inside the thread, at the moment the request
                // is built. When the flag is set it replaces whatever password the page passed in.
                if (masterAccount) {
                    password = Form1.master_account_password;
                }

                string result = "";

                RestRequest request = new RestRequest("app/create_game_account");
                request.AddCookie("id_mw", Settings.Instance().SessionId);               
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", userFunctions.getHardwareUid());
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                request.AddParameter("prefix", prefix);
                request.AddParameter("login", login);
                request.AddParameter("password", password);
                request.AddParameter("sid", Form1.global_game_server);
                // An empty label is passed to makeApiRequest here, unlike the list requests above.
                result = serverRequest.makeApiRequest(request, "");
                // The send_ga call follows the request whatever its result, with an event name
                // such as "create_game_account_abc" for game "abc".
                send_ga("create_game_account_"+ game, "");

                Form1.chromeBrowser.ExecuteScriptAsync(callback_function+"(" + ToJsStringLiteral(result) + ")");
            });
            t.Start();
        }

        /// <summary>
        /// Uses the same endpoint as getCurrentServer with session cookies, but forwards the raw
        /// list to the page instead of picking one server out of it.
        /// </summary>
        public void getGameServers(string game, string callback_function) {
            Logger.Method(MethodBase.GetCurrentMethod(), game, callback_function);

            Thread t = new Thread(() => {
                string result = "";

                RestRequest request = new RestRequest("app/get_server_list");

                request.AddCookie("session_id", Settings.Instance().SessionId);               
                request.AddCookie("id_mw", Settings.Instance().SessionId);               
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", userFunctions.getHardwareUid());
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                result = serverRequest.makeApiRequest(request, "game_servers_list3");
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToJsStringLiteral(result) + ")");
            });
            t.Start();
        }

        /// <summary>
        /// Requests the balance for the session and the selected server id. The reply is passed to
        /// the callback as a string literal.
        /// </summary>
        public void getUserBalanceAmount(string callback_function) {
            Logger.Method(MethodBase.GetCurrentMethod(), callback_function);

            Thread t = new Thread(() => {
                string result = "";

                RestRequest request = new RestRequest("app/refresh_balance");

                request.AddCookie("session_id", Settings.Instance().SessionId);
                request.AddCookie("id_mw", Settings.Instance().SessionId);
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", userFunctions.getHardwareUid());
                request.AddParameter("temp", "");
                request.AddParameter("sid", Form1.global_game_server);
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                result = serverRequest.makeApiRequest(request, "");

                // An empty reply becomes {"status": "offline"}, so the page always gets JSON text
                // it can parse and can read an offline state from it.
                if (result == "") {
                    result = "{\"status\": \"offline\"}";
                }

                Form1.chromeBrowser.ExecuteScriptAsync(callback_function+"(" + ToJsStringLiteral(result) + ")");
            });
            t.Start();
        }

        /// <summary>
        /// JsonConvert.ToString with a single-quote delimiter escapes the text and wraps it in
        /// single quotes. Example: a'b becomes 'a\'b', and a newline becomes \n. Because of this,
        /// reply text lands in the generated script as exactly one string argument. Null is treated
        /// as "" and becomes ''.
        /// </summary>
        private static string ToJsStringLiteral(string value) {
            return JsonConvert.ToString(value ?? "", '\'');
        }

        /// <summary>
        /// The settings accessors from here on run on the caller's thread. Each one reads or writes
        /// one property of Settings.Instance() and logs the call first.
        /// </summary>
        public bool getAutoLoginSetting() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().AutoLogin;
        }

        public void setAutoLoginSetting(bool value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().AutoLogin = value;
        }

        public string getLanguage() {
            Logger.Method(MethodBase.GetCurrentMethod());

            string output = JaldeNia.Settings.Instance().Lang.ToString();

            return output;
        }

        /// <summary>
        /// The language name is parsed case-insensitively. Enum.TryParse also accepts numeric text
        /// such as "1", mapping it to that underlying value. An unparsable value leaves the setting
        /// unchanged, and nothing is logged beyond the call itself.
        /// </summary>
        public void setLanguage(string value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            Settings.Language result;
            if (Enum.TryParse(value, true, out result)) {
                JaldeNia.Settings.Instance().Lang = result;
            }          
        }

        public bool getStartWithWindows() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().StartWithWindows;
        }

        public void setStartWithWindows(bool value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().StartWithWindows = value;
        }

        public bool getStartWithWindowsTray() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().StartWithWindowsTray;
        }

        public void setStartWithWindowsTray(bool value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().StartWithWindowsTray = value;
        }

        public bool getMinimizeAtClose() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().MinimizeAtClose;
        }

        public void setMinimizeAtClose(bool value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().MinimizeAtClose = value;
        }

        public string getGameStartAction() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().GameStartAction.ToString();
        }

        public void setGameStartAction(string value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            // Uses the same parsing rule as setLanguage, applied to Settings.AppState. Invalid
            // text is ignored silently.
            Settings.AppState result;
            if (Enum.TryParse(value, true, out result)) {
                JaldeNia.Settings.Instance().GameStartAction = result;
            }          
        }

        public string getDefaultInstallPath() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().DefaultInstallPath;
        }

        public void setDefaultInstallPath(string value) {
            // Only the method is logged here, not the path value.
            Logger.Method(MethodBase.GetCurrentMethod());

            JaldeNia.Settings.Instance().DefaultInstallPath = value;
        }

        public int getMaxDownloadThreads() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().MaxDownloadThreads;
        }

        public void setMaxDownloadThreads(int value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            // The int is narrowed to short, so values outside -32768..32767 wrap in an unchecked
            // context. For example, 40000 is stored as -25536.
            JaldeNia.Settings.Instance().MaxDownloadThreads = (short)value;
        }

        public bool getAutoUpdate() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().AutoUpdate;
        }

        public void setAutoUpdate(bool value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().AutoUpdate = value;
        }

        public int getClientAutoUpdaterInterval() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().ClientAutoUpdaterInterval;
        }

        public void setClientAutoUpdaterInterval(int value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            // Uses the same short narrowing as setMaxDownloadThreads, so large intervals wrap in
            // the same way.
            JaldeNia.Settings.Instance().ClientAutoUpdaterInterval = (short)value;
        }

        public bool getIsEnabledLogs() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().IsEnabledLogs;
        }

        public void setIsEnabledLogs(bool value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().IsEnabledLogs = value;
        }

        public bool getIsShowLocalGameAccountsScreen() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().IsShowLocalGameAccountsScreen;
        }

        public void setIsShowLocalGameAccountsScreen(bool value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().IsShowLocalGameAccountsScreen = value;
        }

        public string getSelectedGame() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().SelectedGame.ToString();
        }

        /// <summary>
        /// The game name is parsed case-insensitively into Games.GameType.
        /// </summary>
        public void setSelectedGame(string game) {
            Logger.Method(MethodBase.GetCurrentMethod(), game);

            Games.GameType result;
            if (Enum.TryParse(game, true, out result)) {
                JaldeNia.Settings.Instance().SelectedGame = result;
                // Only a successful parse stores the game and tells the page about it. The page
                // receives the new game's status as text through activeGameStatusChanged. An
                // invalid name neither stores nor notifies.
                Form1.chromeBrowser.ExecuteScriptAsync("activeGameStatusChanged('" + Games.Status(result).ToString() + "')");
            }           
        }

        public string getUserAccountActivation() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().UserAccountActivation;
        }

        public void setUserAccountActivation(string value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().UserAccountActivation = value;
        }

        public string getSelectedProxy() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().SelectedProxy;
        }

        public void setSelectedProxy(string value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().SelectedProxy = value;
        }

        public string getNotificationUniqueIds() {
            Logger.Method(MethodBase.GetCurrentMethod());

            return JaldeNia.Settings.Instance().NotificationUniqueIds;
        }

        public void setNotificationUniqueIds(string value) {
            Logger.Method(MethodBase.GetCurrentMethod(), value);

            JaldeNia.Settings.Instance().NotificationUniqueIds = value;
        }

        /// <summary>
        /// Enum.Parse throws on an unknown game name, and Games.GamePath may throw too. Both cases
        /// are caught and logged, and the caller gets "".
        /// </summary>
        public string getGamePath(string game) {
            Logger.Method(MethodBase.GetCurrentMethod(), game);

            string result = "";
            try {
                result = Games.GamePath((Games.GameType)Enum.Parse(typeof(Games.GameType), game, true));
            }
            catch (Exception e) {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return result;
        }

        public void setGamePath(string game, string path) {
            Logger.Method(MethodBase.GetCurrentMethod(), game, path);

            try {
                // The two-argument Games.GamePath call stores the path. A bad game name is logged
                // and nothing is changed.
                Games.GamePath((Games.GameType)Enum.Parse(typeof(Games.GameType), game, true), path);
            }
            catch (Exception e) {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Follows the same pattern as getGamePath: the game name is parsed case-insensitively, and
        /// any failure is logged and yields "".
        /// </summary>
        public string getCommandLineArgs(string game) {
            Logger.Method(MethodBase.GetCurrentMethod(), game);

            string result = "";
            try {
                result = Games.CommandLineArgs((Games.GameType)Enum.Parse(typeof(Games.GameType), game, true));
            }
            catch (Exception e) {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return result;
        }

        public void setCommandLineArgs(string game, string value) {
            Logger.Method(MethodBase.GetCurrentMethod(), game, value);

            try {
                // The stored arguments change only when the game name parses. Otherwise the
                // exception is logged and the call returns normally.
                Games.CommandLineArgs((Games.GameType)Enum.Parse(typeof(Games.GameType), game, true), value);
            }
            catch (Exception e) {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        public string getGameLanguage(string game) {
            Logger.Method(MethodBase.GetCurrentMethod(), game);

            string result = "";
            try {
                // The per-game language value is returned as its ToString text. A bad game name
                // gives "" after logging.
                result = Games.GameLanguage((Games.GameType)Enum.Parse(typeof(Games.GameType), game, true)).ToString();
            }
            catch (Exception e) {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return result;
        }
    }
}
