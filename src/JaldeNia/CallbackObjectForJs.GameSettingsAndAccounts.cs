/*
 * Handles game settings, per-game local accounts, the stored account list and server requests for
 * news, proxies and translations, returning results either directly or by running JavaScript in
 * Form1.chromeBrowser. The synchronous methods parse the game name into Games.GameType ignoring
 * letter case, forward to a matching Games getter or setter, and on any exception log it and
 * return a default value. Each method taking callback_function does its work on a new thread,
 * returns at once, and later calls the JavaScript function of that name with one string argument.
 * backendGetTranslations mixes both styles: it answers from CacheStorage and refreshes that cache
 * on a thread, waiting for the thread only when nothing is cached yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using CefSharp;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        public void setGameLanguage(string game, string value)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game, value);

            // Both strings are parsed before anything is stored, so an unknown game or language
            // name throws here, is logged, and leaves the stored language unchanged.
            try
            {
                Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), game, true);
                Games.Language lang = (Games.Language)Enum.Parse(typeof(Games.Language), value, true);

                Games.GameLanguage(gameType, lang);
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        public bool getIsAutoUpdate(string gameName)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), gameName);

            // Stays false when the game name does not parse, so callers cannot tell an unknown
            // game from a game with auto-update turned off.
            bool result = false;

            try
            {
                // Enum.Parse with ignoreCase true accepts a name in any letter case, but throws
                // for an empty or unknown name; the catch below then keeps the default.
                Games.GameType game = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);
                result = Games.IsAutoUpdate(game);
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            return result;
        }

        public void setIsAutoUpdate(string gameName, bool value)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), gameName, value);

            try
            {
                Games.GameType game = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);
                Games.IsAutoUpdate(game, value);
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        public long getGameVersion(string game)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game);

            // Zero is returned both for an unparseable game name and for whatever Games.Version
            // itself returns as zero.
            long version = 0;

            try
            {
                Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), game, true);
                version = Games.Version(gameType);
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            return version;
        }

        public void setGameVersion(string game, long version)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game, version);

            try
            {
                Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), game, true);
                Games.Version(gameType, version);
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        public string defaultGamePath(string game)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game);

            // An empty string is returned when the game name does not parse or DefaultGamePath
            // throws.
            string path = "";

            try
            {
                Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), game, true);
                path = Games.DefaultGamePath(gameType);
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            return path;
        }

        public bool addLocalGameAccount(string game, string login, string password, string description)
        {
            // Only the game and login are passed to the logger; the password and description are
            // not.
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game, login);

            bool result = false;

            try
            {
                Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), game, true);

                List<Games.LoginPassword> list = Games.LocalAccounts(gameType);
                // No stored list for this game is treated as an empty list, so the first account
                // creates it.
                if (list == null)
                    list = new List<Games.LoginPassword>();

                // The duplicate check compares logins with ==, an ordinal, case-sensitive match;
                // an existing login makes the method return false and store nothing, even if
                // password or description differ.
                if (!list.Exists(data => data.Login == login))
                {
                    list.Add(new Games.LoginPassword { Login = login, Password = password, Description = description });
                    // The whole list is written back, since the entry was added only to the local
                    // copy returned by the getter.
                    Games.LocalAccounts(gameType, list);

                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            return result;
        }

        public void delLocalGameAccount(string game, string login)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game, login);

            try
            {
                Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), game, true);

                // When no list is stored for the game, this is null, RemoveAll throws, and the
                // catch logs it without changing storage.
                List<Games.LoginPassword> list = Games.LocalAccounts(gameType);
                list.RemoveAll(data => data.Login == login);
                // An emptied list is stored as null, the same state delAllLocalGameAccounts
                // leaves, so getLocalGameAccounts then returns "{}".
                if (list.Count() == 0)
                    list = null;

                Games.LocalAccounts(gameType, list);
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        public void delAllLocalGameAccounts(string game)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game);

            try
            {
                Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), game, true);
                Games.LocalAccounts(gameType, null);
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        public string getLocalGameAccounts(string game)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game);

            // Callers get "{}" when nothing is stored or any step fails, and a JSON array of
            // login, password and description objects otherwise.
            string result = @"{}";

            try
            {
                Games.GameType gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), game, true);

                List<Games.LoginPassword> list = Games.LocalAccounts(gameType);
                if (list != null)
                {
                    result = JsonConvert.SerializeObject(list);
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            return result;
        }

        /// <summary>
        /// Always answers callback_function once, with a status of "error" or "success"; the method
        /// returns before the server request finishes.
        /// </summary>
        public void getNews(string game, string lang, string callback_function)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game, lang, callback_function);

            Thread thread = new Thread(() =>
            {
                // Starts as an error answer so that an empty server reply or any parse failure
                // below still reaches the callback with status "error".
                FrontendAPI.news_answer_answer ret_answer = new FrontendAPI.news_answer_answer
                {
                    status = "error",
                    game = game,
                };

                serverRequest.get_news_request request = new serverRequest.get_news_request
                {
                    method = "get_news",
                    game = game,
                    lang = lang,
                    hwid = userFunctions.getHardwareUid(),
                };

                string request_json = JObject.FromObject(request).ToString(Formatting.None);

                string server_answer = serverRequest.makeRequest(request_json, serverRequest.news_server, "");

                // An empty reply skips parsing, so all_news stays unset in the answer rather than
                // becoming an empty list.
                if(server_answer != "")
                {
                    try
                    {
                        JObject result = JObject.Parse(server_answer);

                        // Code "2" only triggers the page's session-expired alert; processing
                        // continues, and the news list is still read from the same reply.
                        if ((string)result["code"] == "2")
                        {
                            Form1.chromeBrowser.ExecuteScriptAsync("showSessionExpiredAlert()");
                        }

                        // Created before the loop, so a reply without a "news" array throws in the
                        // cast below, is logged, and leaves an empty list with status still
                        // "error".
                        ret_answer.all_news = new List<FrontendAPI.news>();

                        // Each news token is read dynamically, so missing fields come through as
                        // null in the answer instead of failing.
                        foreach (dynamic news in (IEnumerable<JToken>)result["news"])
                        {
                            FrontendAPI.news new_news = new FrontendAPI.news
                            {
                                title = news.title,
                                content_html = news.content_html,
                                size = news.size,
                                link = news.link,
                                banner = news.banner,
                                unique_id = news.unique_id,
                            };

                            ret_answer.all_news.Add(new_news);
                        }

                        // Reached only when every news item was read without an exception.
                        ret_answer.status = "success";
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                    }
                }

                string ret_answer_as_string = JObject.FromObject(ret_answer).ToString(Formatting.None);

                // JsonConvert.ToString with a single-quote delimiter turns the JSON text into an
                // escaped single-quoted JavaScript string literal, so the callback receives a
                // string it must parse itself.
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(ret_answer_as_string, '\'') + ")");
            });

            thread.Start();
        }

        public void getMAccounts(string callback_function)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), callback_function);

            // The callback is called only on success; if reading or decoding any stored entry
            // throws, the exception is logged and the page gets no answer.
            Thread thread = new Thread(() =>
            {
                FrontendAPI.maccounts_history_answer ret_answer = new FrontendAPI.maccounts_history_answer
                {
                    status = "success",
                    maccount_history = new List<FrontendAPI.maccount_history>(),
                };

                try
                {
                    foreach (var maccount in ListMAccounts.Instance().GetAll())
                    {
                        // Each stored password is Base64-decoded and then passed through
                        // EncodeDecrypt with Settings.secretKey, and the result is sent to the
                        // page together with the login and UseCount.
                        string maccount_decrypt = CryptoAndCodecs.EncodeDecrypt (CryptoAndCodecs.Base64Decode(maccount.Password), Settings.secretKey);
                        ret_answer.maccount_history.Add(new FrontendAPI.maccount_history { maccount = maccount.Login, password = maccount_decrypt, count = maccount.UseCount });
                    }

                    string answer_as_string = JsonConvert.SerializeObject(ret_answer);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(answer_as_string, '\'') + ")");
                }
                catch (Exception ex)
                {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            });

            thread.Start();
        }

        public void removeMAccount(string ma_account, string callback_function)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), ma_account, callback_function);

            // Removes the named entry, then answers with the full remaining list built the same
            // way as in getMAccounts, so the page can replace its view in one step.
            Thread thread = new Thread(() =>
            {
                FrontendAPI.maccounts_history_answer ret_answer = new FrontendAPI.maccounts_history_answer
                {
                    status = "success",
                    maccount_history = new List<FrontendAPI.maccount_history>(),
                };

                try
                {
                    // Removal happens before the list is read back, so the answer already excludes
                    // ma_account.
                    ListMAccounts.Instance().Remove(ma_account);

                    foreach (var maccount in ListMAccounts.Instance().GetAll())
                    {
                        string maccount_decrypt = CryptoAndCodecs.EncodeDecrypt(CryptoAndCodecs.Base64Decode(maccount.Password), Settings.secretKey);
                        ret_answer.maccount_history.Add(new FrontendAPI.maccount_history { maccount = maccount.Login, password = maccount_decrypt, count = maccount.UseCount });
                    }

                    string answer_as_string = JsonConvert.SerializeObject(ret_answer);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(answer_as_string, '\'') + ")");
                }
                catch (Exception ex)
                {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            });

            thread.Start();
        }

        public void clearMAccounts(string callback_function)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), callback_function);

            Thread thread = new Thread(() =>
            {
                FrontendAPI.maccounts_history_answer ret_answer = new FrontendAPI.maccounts_history_answer
                {
                    status = "success",
                    maccount_history = new List<FrontendAPI.maccount_history>(),
                };

                try
                {
                    // After Reset the answer is always the prebuilt empty list with status
                    // "success"; nothing is read back from storage.
                    ListMAccounts.Instance().Reset();

                    string answer_as_string = JsonConvert.SerializeObject(ret_answer);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + answer_as_string + "')");
                }
                catch (Exception ex)
                {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            });

            thread.Start();
        }

        public void getGameAccountsHistory(string gameName, string callback_function)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), gameName, callback_function);

            // An unknown game name throws inside the thread, is logged, and the callback is never
            // called.
            Thread thread = new Thread(() =>
            {
                try
                {
                    Games.GameType game = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);

                    var ret_answer = new FrontendAPI.game_account_history_answer
                    {
                        game = gameName,
                        status = "success",
                        game_account_history = new List<FrontendAPI.game_account_history> { },
                    };

                    // Entries are ordered by RunGameCount, highest first; counts 3, 7 and 1 are
                    // sent in the order 7, 3, 1.
                    foreach (var game_account_history in GameAccountHistories.Instance().getAll(game).OrderByDescending(account => account.RunGameCount))
                    {
                        ret_answer.game_account_history.Add(new FrontendAPI.game_account_history
                        {
                            game_account = game_account_history.GameAccount,
                            count = game_account_history.RunGameCount,
                        });
                    }

                    string ret_answer_as_string = JObject.FromObject(ret_answer).ToString(Formatting.None);

                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(ret_answer_as_string, '\'') + ")");
                }
                catch (Exception ex)
                {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            });

            thread.Start();
        }

        public void getProxyInfo(string game, string callback_function)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game, callback_function);

            Thread thread = new Thread(() =>
            {
                // The request reuses the news request type, with method set to "get_proxy_list"
                // and no lang.
                serverRequest.get_news_request request = new serverRequest.get_news_request
                {
                    method = "get_proxy_list",
                    hwid = userFunctions.getHardwareUid(),
                    game = game,
                };

                string request_json = JObject.FromObject(request).ToString(Formatting.None);

                // The raw server reply is forwarded unparsed; an empty reply reaches the callback
                // as an empty string.
                string result = serverRequest.makeRequest(request_json, serverRequest.get_proxy_list, "proxy_info");

                // Unlike the other threaded methods, this thread has no try/catch, so an exception
                // here is not logged by this method.
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(result, '\'') + ")");
            });

            thread.Start();
        }

        public string backendGetTranslations(string languageKey)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), languageKey);

            // Holds the cached translation text, which is returned immediately when present; an
            // empty value means nothing is cached yet or the read failed.
            string cached_result = "";

            try
            {
                cached_result = CacheStorage.get_from_cache("multilang_" + languageKey);
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            // The refresh always runs, even on a cache hit, so a later call can see newer
            // translations than this one returns.
            Thread thread = new Thread(() =>
            {
                try
                {
                    serverRequest.get_multilang_request request = new serverRequest.get_multilang_request
                    {
                        method = "get_multilang",
                        hwid = userFunctions.getHardwareUid(),
                        lang_code = languageKey,
                    };

                    string request_json = JObject.FromObject(request).ToString(Formatting.None);

                    // The answer itself is ignored here; the method relies on the value later read
                    // back under the same "multilang_" + languageKey key.
                    serverRequest.makeRequest(request_json, serverRequest.get_multilang, "multilang_" + languageKey);
                }
                catch (Exception ex)
                {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            });

            thread.Start();

            // Only on a cache miss does the caller wait for the request; for example, the first
            // call for a language key blocks until the server answers, while later calls return
            // the cached text at once and refresh in the background.
            if (cached_result.Equals(""))
            {
                thread.Join();

                try
                {
                    // Read again after Join so that the answer just fetched is returned; if the
                    // request failed, this still gives an empty string.
                    cached_result = CacheStorage.get_from_cache("multilang_" + languageKey);
                }
                catch (Exception ex)
                {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            }

            return cached_result;
        }
    }
}
