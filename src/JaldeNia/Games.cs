/*
 * Keeps per-game launcher settings for three game types in a static dictionary, stores that whole
 * dictionary as one JSON string in a current-user registry value, and starts the game client. Each
 * setter copies the settings struct out of the dictionary, changes one field, writes the copy back
 * and saves everything to the registry, so each change is stored at once. Until LoadFromRegistry
 * runs, every entry holds default struct values: a null path, needinstall status and version 0.
 * The language getter and setter skip the dictionary and read or write ini files under the game's
 * system folder instead. RunGame builds the client command line from the stored path and
 * arguments, and may fetch an account password from the server first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RestSharp;
using Serilog;

namespace JaldeNia
{
    public class Games
    {
        /// <summary>
        /// Value type, so a copy read from the dictionary changes nothing until it is assigned
        /// back. Newtonsoft serializes its public fields into the registry JSON.
        /// </summary>
        private struct GameSettings
        {
            public string GamePath;
            public string CommandLineArgs;
            public bool IsAutoUpdate;
            /// <summary>
            /// Defaults to needinstall because that member is 0.
            /// </summary>
            public GameStatus Status;
            public long Version;
            /// <summary>
            /// Null until a list is assigned.
            /// </summary>
            public List<LoginPassword> LocalAccounts;
        }

        /// <summary>
        /// Byte-backed status of each game; needinstall is 0, so it is also the status of a fresh
        /// entry.
        /// </summary>
        public enum GameStatus : byte
        {
            needinstall = 0,
            checking,
            needupdate,
            readytoplay,
            deleting,
            paused,
            downloading,
        }

        public enum GameType : byte
        {
            l2rOld,
            RemasteredNew,
            Essence,
        }

        public enum Language : byte
        {
            none,
            ru,
            en,
            cn,
            ko
        }

        public struct LoginPassword
        {
            public string Login;
            public string Password;
            public string Description;
        }

        /// <summary>
        /// Its key set is fixed here, and LoadFromRegistry only overwrites keys that already exist.
        /// The getters index it directly, so a GameType value not listed here throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<GameType, GameSettings> games = new Dictionary<GameType, GameSettings>
        {
            { GameType.l2rOld, new GameSettings() },
            { GameType.RemasteredNew, new GameSettings() },
            { GameType.Essence, new GameSettings() },
        };

        /// <summary>
        /// Returns a new list, so callers can change it without touching the dictionary.
        /// </summary>
        public static List<GameType> GetGames()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            return new List<GameType>(games.Keys);
        }

        /// <summary>
        /// Appends the enum name as a folder under the configured install root, with exactly one
        /// backslash between them; e.g. root D:\Games gives D:\Games\Essence\ for Essence.
        /// </summary>
        public static string DefaultGamePath(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            var path = Settings.Instance().DefaultInstallPath;
            if (!path.EndsWith("\\"))
            {
                path += "\\";
            }
            path += game + "\\";
            return path;
        }

        /// <summary>
        /// Returns null when no path is stored; otherwise it adds a trailing backslash so callers
        /// can append relative paths such as system\l2.exe directly.
        /// </summary>
        public static string GamePath(GameType game) // path for Brideren installation
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            var path = games[game].GamePath;
            if (path != null && !path.EndsWith("\\"))
            {
                path += "\\";
            }
            return path;
        }

        /// <summary>
        /// Stores the path as given; the getter adds the separator when it is read.
        /// </summary>
        public static void GamePath(GameType game, string path)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, path);
            var g = games[game];
            g.GamePath = path;
            games[game] =  g;
            SaveToRegistry();
        }

        /// <summary>
        /// With no stored path, the null concatenates as empty and the result is the relative path
        /// temp\.
        /// </summary>
        public static string GameTempPath(GameType game) // path for downloading temporary old files, which will be deleted
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            var path = games[game].GamePath;
            if (path != null && !path.EndsWith("\\"))
            {
                path += "\\";
            }
            return path + "temp\\";
        }

        public static string CommandLineArgs(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].CommandLineArgs;
        }

        public static void CommandLineArgs(GameType game, string args)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, args);
            var g = games[game];
            g.CommandLineArgs = args;
            games[game] = g;
            SaveToRegistry();
        }

        /// <summary>
        /// Essence reads the boolean IsNative from the Control section of option.ini: True gives ru
        /// and False gives en. A missing file is logged and returns none. Other games read the
        /// integer Language from the LanguageSet section of localization.ini, and a missing file
        /// gives ru. In both branches a value that does not parse returns none.
        /// </summary>
        public static Language GameLanguage(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            var language = Language.none;
            if (GameType.Essence == game)
            {
                var file = GamePath(game) + @"system\option.ini";
                if (System.IO.File.Exists(file))
                {
                    var iniFile = new IniFile(file);
                    if(bool.TryParse(iniFile.Read("IsNative", "Control"), out bool isNative))
                    {
                        language = isNative ? Language.ru : Language.en;
                    } 
                } 
                else 
                {
                    Log.Error("file '" + file + "' not exists");
                }
            }
            else
            {
                var file = GamePath(game) + @"system\" + "localization.ini";
                if (System.IO.File.Exists(file))
                {
                    var iniFile = new IniFile(file);

                    if(Int32.TryParse(iniFile.Read("Language", "LanguageSet"), out var langSet))
                    {
                        // Unlisted numbers fall back to ru; e.g. 8 gives ru and 2 also gives ru
                        // through the default case.
                        switch(langSet)
                        {
                            case 0: // CCN_LS_KOREAN
                                language = Language.ko;
                                break;

                            case 1: // CCN_LS_ENGLISH
                                language = Language.en;
                                break;

                            case 4: // CCN_LS_JAPANESE
                                language = Language.cn;
                                break;

                            case 8: // CCN_LS_RUSSIAN
                                language = Language.ru;
                                break;

                            default:
                                language = Language.ru;
                                break;
                        }
                    }
                }
                else
                {
                    language = Language.ru;
                }
            }

            return language;
        }

        /// <summary>
        /// Writes only when the ini file already exists and never creates it; Language.none matches
        /// no case, so nothing is written for it. For Essence, ru writes True and the other
        /// languages write False. For the other games, ru writes 8 and every other language writes
        /// 1.
        /// </summary>
        public static void GameLanguage(GameType game, Language language)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, language);
            if (GameType.Essence == game)
            {
                var file = GamePath(game) + @"system\option.ini";
                if (System.IO.File.Exists(file))
                {
                    var iniFile = new IniFile(file);
                    switch (language)
                    {
                        case Language.ru:
                            iniFile.Write("IsNative", "True", "Control");
                            break;

                        case Language.en:
                        case Language.cn:
                        case Language.ko:
                            iniFile.Write("IsNative", "False", "Control");
                            break;
                    }
                }
            }
            else
            {
                var file = GamePath(game) + @"system\" + "localization.ini";
                if (System.IO.File.Exists(file))
                {
                    var iniFile = new IniFile(file);
                    switch (language)
                    {
                        case Language.ru:
                            iniFile.Write("Language", "8", "LanguageSet");
                            break;

                        case Language.en:
                            iniFile.Write("Language", "1", "LanguageSet");
                            break;

                        case Language.cn:
                            iniFile.Write("Language", "1", "LanguageSet");
                            break;

                        case Language.ko:
                            iniFile.Write("Language", "1", "LanguageSet");
                            break;
                    }
                }
            }
        }

        public static bool IsAutoUpdate(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].IsAutoUpdate;
        }

        public static void IsAutoUpdate(GameType game, bool isAutoUpdate)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, isAutoUpdate);
            var g = games[game];
            g.IsAutoUpdate = isAutoUpdate;
            games[game] = g;
            SaveToRegistry();
        }

        public static GameStatus Status(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].Status;
        }

        /// <summary>
        /// Saves to the registry first. If the game is the currently selected one, it then tells
        /// the embedded page, passing the enum name, e.g. activeGameStatusChanged('paused').
        /// </summary>
        public static void Status(GameType game, GameStatus status)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, status);
            var g = games[game];
            g.Status = status;
            games[game] = g;
            SaveToRegistry();
            if (game == Settings.Instance().SelectedGame)
            {
                Form1.chromeBrowser.ExecuteScriptAsync("activeGameStatusChanged('" + status + "')");
            }
        }

        public static long Version(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].Version;
        }

        public static void Version(GameType game, long version)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, version);
            var g = games[game];
            g.Version = version;
            games[game] = g;
            SaveToRegistry();
        }

        public static List<LoginPassword> LocalAccounts(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].LocalAccounts;
        }

        /// <summary>
        /// Stores the caller's list reference, so later changes to that list show up here but are
        /// saved only on the next SaveToRegistry.
        /// </summary>
        public static void LocalAccounts(GameType game, List<LoginPassword> localAccounts)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, localAccounts);
            var g = games[game];
            g.LocalAccounts = localAccounts;
            games[game] = g;
            SaveToRegistry();
        }

        /// <summary>
        /// Serializes the whole dictionary as compact JSON keyed by enum names, creating the
        /// registry key if it is absent. Failures are logged and swallowed, so the in-memory change
        /// remains even when the write fails.
        /// </summary>
        public static void SaveToRegistry()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            try
            {
                var rkSoftware = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\FenlaTor");
                rkSoftware.SetValue("games", JObject.FromObject(games).ToString(Newtonsoft.Json.Formatting.None));
                rkSoftware.Close();
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Parses the stored JSON into a separate dictionary and normalizes statuses left over from
        /// an interrupted session. Only after that does it copy entries into games, so a parse
        /// failure in the inner try leaves every default in place. Both catch blocks log and
        /// swallow the exception.
        /// </summary>
        public static void LoadFromRegistry()
        {
            try
            {
                var rkSoftware = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\FenlaTor");
                try
                {
                    if (rkSoftware.GetValueNames().Contains("games"))
                    {
                        var regGames = JObject.Parse(rkSoftware.GetValue("games").ToString()).ToObject<Dictionary<GameType, GameSettings>>();

                        // checking could become a problem at this place in case the app crashed
                        regGames.Keys.ToList().ForEach(key =>
                        {
                            // Dropping these entries keeps the default struct for that game, so
                            // any path or arguments stored alongside needinstall are not loaded.
                            // ToList above takes a snapshot of the keys, which lets entries be
                            // removed while the loop runs.
                            if (GameStatus.needinstall == regGames[key].Status)
                                regGames.Remove(key); // needinstall from config is default status
                        });

                        // A check cannot still be running at startup, so checking becomes
                        // needupdate. ToArray materializes the matches so the loop can write back
                        // into regGames without changing the sequence it is enumerating.
                        foreach (var item in regGames
                            .Where(x => GameStatus.checking == x.Value.Status)
                            .ToArray())
                        {
                            var buf = regGames[item.Key];
                            buf.Status = GameStatus.needupdate;
                            regGames[item.Key] = buf;
                        }

                        // An interrupted download is shown as paused, so it can be resumed rather
                        // than treated as still in progress.
                        foreach (var item in regGames
                            .Where(x => GameStatus.downloading == x.Value.Status)
                            .ToArray())
                        {
                            var buf = regGames[item.Key];
                            buf.Status = GameStatus.paused;
                            regGames[item.Key] = buf;
                        }

                        // Keys not present in games are ignored.
                        foreach (var item in regGames)
                        {
                            if (games.ContainsKey(item.Key))
                            {
                                games[item.Key] = item.Value;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
                rkSoftware.Close();
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Both known branches start the same executable under the game folder. An unknown game
        /// throws before the try block, so that case is not logged here. The command line is built
        /// from the stored arguments, then an optional Essence ini switch, then credentials, then a
        /// proxy. Any failure after that point is logged and rethrown.
        /// </summary>
        public static void RunGame(GameType game, string account, string password, string proxy)
        {
            // The password is masked in the log.
            Logger.Method(MethodBase.GetCurrentMethod(), game, account, "***", proxy);
            var process = new System.Diagnostics.Process();
            if (GameType.l2rOld == game || GameType.RemasteredNew == game)
            {
                process.StartInfo.FileName = GamePath(game) + @"system\l2.exe";
            }
            else if (GameType.Essence == game)
            {
                process.StartInfo.FileName = GamePath(game) + @"system\l2.exe";
            }
            else
            {
                throw new ArgumentOutOfRangeException("game", "Unknow game.");
            }
            try
            {
                // GetFullPath resolves a relative path against the current directory; e.g. with no
                // stored game path the file name is just system\l2.exe.
                process.StartInfo.FileName = System.IO.Path.GetFullPath(process.StartInfo.FileName);
                process.StartInfo.WorkingDirectory = System.IO.Path.GetFullPath(GamePath(game));
                process.StartInfo.Arguments = CommandLineArgs(game);

                // An empty account adds no credentials at all.
                if (!account.Equals(""))
                {
                    if (GameType.Essence == game)
                    {
                        // For Essence with an account, overwrites L2L.ini in the system folder
                        // with L2Ini.Essence and points the client at it through the -ini switch.
                        using (System.IO.StreamWriter file = new System.IO.StreamWriter($@"{GamePath(game)}system\L2L.ini"))
                        {
                            file.WriteLine(L2Ini.Essence);
                            file.Flush();
                            file.Close();
                            process.StartInfo.Arguments += " -ini=L2L.ini";
                        }
                    }

                    // An empty password means it is fetched from the server; a password given by
                    // the caller is used as is.
                    if (password.Equals(""))
                    {
                        password = GetGameAccountPassword(game, account);
                        // Removes NUL pairs that may still remain after GetGameAccountPassword has
                        // done its own truncation.
                        password = password.Replace("\0\0", "");
                        // password == "auto_add" means that need to transfer old account
                        if (password.Equals("auto_add"))
                        {
                            // request to server - add new account for char from other launcher
                            var escapedAccount = account.Replace("\\", "\\\\").Replace("'", "\\'");
                            // Escapes backslashes and quotes so the name stays inside the
                            // single-quoted script argument; e.g. ab'c becomes ab\'c. No
                            // credentials are added in this case, so the client starts without
                            // them.
                            Form1.chromeBrowser.ExecuteScriptAsync("changeTransferedAccountPassword('"+escapedAccount+"')");
                        }
                        else
                        {
                            // An empty fetched password starts the client without credentials.
                            if (password != "")
                            {
                                process.StartInfo.Arguments += " account=" + account + " password=" + password;
                            }
                        }
                    }
                    else
                    {
                        process.StartInfo.Arguments += " account=" + account + " password=" + password;
                    }
                }
                // The proxy is added only for the non-Essence games.
                if (proxy != null && GameType.Essence != game)
                {
                    process.StartInfo.Arguments += " proxy=" + proxy;
                }
                process.EnableRaisingEvents = true;
                process.Start();
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
                throw;
            }
        }

        /// <summary>
        /// Posts the session cookies, API keys, hardware id, account name and selected server id,
        /// and labels the call with game and account, e.g. Essence_bob_paccounts. It returns an
        /// empty string when the response is empty or has no password field.
        /// </summary>
        private static string GetGameAccountPassword(GameType gameType, string account)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameType, account);
            var password = "";
            var request = new RestRequest("app/get_account_password");
            request.AddCookie("session_id", Settings.Instance().SessionId);
            request.AddCookie("id_mw", Settings.Instance().SessionId);

            request.AddParameter("launcher_key", Settings.ApiLauncherKey);
            request.AddParameter("secret_key", Settings.ApiSecretKey);
            request.AddParameter("hwid", userFunctions.getHardwareUid());

            request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
            request.AddParameter("account_name", account);
            request.AddParameter("sid", Form1.global_game_server);

            // The timeout is in milliseconds, so this is six seconds.
            request.Timeout = 6000;

            var response = serverRequest.makeApiRequest(request, gameType + "_" + account + "_paccounts");

            if (!response.Equals(""))
            {
                dynamic retObj = JObject.Parse(response);

                // Dynamic access on a JObject yields null when the field is missing, which the
                // check below handles.
                string buf = retObj.password;
                if (null != buf)
                {
                    // mysql_escape_string on server side may pad string with zeros, so we have to delete it
                    if (buf.IndexOf('\0') >= 0)
                    {
                        // Cuts at the first NUL; e.g. abc\0\0 becomes abc before it is trimmed.
                        buf = buf.Substring(0, buf.IndexOf('\0'));
                    }
                    password = buf.Trim();
                }
            }

            return password;
        }
    }
}
