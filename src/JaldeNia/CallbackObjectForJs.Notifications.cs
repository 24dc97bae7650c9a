/*
 * Fetches notifications for one game and for "all" from the notification server on a new thread,
 * then passes both results to a JavaScript callback in the embedded browser. getNotifications
 * returns as soon as the thread starts. The thread sends two get_notifications requests one after
 * the other, and they share one request object, one answer object and one notification list.
 * Entries from both responses go into that shared list, which is sorted by date and sent under the
 * "all" key, while the game key gets an empty list and the first request's status. The combined
 * array is escaped and passed to callback_function through ExecuteScriptAsync.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CefSharp;
using CefSharp.WinForms;
using System.Threading;
using System.Security.Principal;
using System.Data.SQLite;
using RestSharp;
using System.Security;
using System.Windows.Forms;
using Ionic.Zip;
using DnsClient.Internal;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        public void getNotifications(string game, string lang, string callback_function)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), game, lang, callback_function);

            // The request and the callback run on this thread, so the caller only gets results
            // through callback_function.
            Thread thread = new Thread(delegate ()
            {
                FrontendAPI.notification_answer answer = new FrontendAPI.notification_answer
                {
                    status = "success",
                    game = game
                };

                // The thread reuses this object for the "all" request later, changing only its
                // game field.
                serverRequest.get_notifications_request get_notifications_request = new serverRequest.get_notifications_request
                {
                    method = "get_notifications",
                    game = game,
                    lang = lang,
                    hwid = userFunctions.getHardwareUid()
                };
                
                String get_notifications_request_string = JObject.FromObject(get_notifications_request).ToString(Newtonsoft.Json.Formatting.None);

                // Both requests add to this one list, so the "all" payload ends up with the game's
                // entries first and then the general ones, before sorting.
                List<FrontendAPI.notify> notify_list = new List<FrontendAPI.notify>();
                List<FrontendAPI.notify> empty_list = new List<FrontendAPI.notify>();

                try
                {
                    var answer_request = serverRequest.makeRequest(get_notifications_request_string, serverRequest.notification_server, "notification");

                    // An empty reply adds nothing and leaves the status as "success".
                    if(answer_request != "")
                    {
                        var json = JObject.Parse(answer_request);

                        // Code "2" only shows the session-expired alert. The rest of the reply is
                        // still parsed.
                        if ((string)json["code"] == "2")
                        {
                            Form1.chromeBrowser.ExecuteScriptAsync("showSessionExpiredAlert()");
                        }

                        answer.status = "success";

                        // If the reply has no "notifications" array, the foreach throws, and the
                        // catch below sets the status to "error".
                        dynamic notifications = json["notifications"];

                        foreach (dynamic json_notify in notifications)
                        {
                            FrontendAPI.notify notify = new FrontendAPI.notify();

                            notify.title = json_notify.title;
                            String temp_content_html = json_notify.content_html;

                            temp_content_html.Replace('"', '"');

                            notify.content_html = temp_content_html;

                            notify.date = json_notify.date;
                            notify.url = json_notify.url;
                            notify.status = json_notify.status;
                            notify.unique_id = json_notify.unique_id;

                            notify_list.Add(notify);
                        }

                        answer.all_notifications = notify_list;
                    }


                }
                catch (Exception e)
                {
                    Logger.Exception(MethodInfo.GetCurrentMethod(), e);
                    answer.status = "error";
                }

                // The first request's outcome is saved here because the status is reset to
                // "success" for the "all" request.
                string game_status = answer.status;
                answer.status = "success";
                answer.game = "all";

                get_notifications_request.method = "get_notifications";
                get_notifications_request.game = "all";
                get_notifications_request.lang = lang;
                get_notifications_request.hwid = userFunctions.getHardwareUid();

                String get_all_notifications_request_string = JObject.FromObject(get_notifications_request).ToString(Newtonsoft.Json.Formatting.None);

                try
                {
                    var answer_request = serverRequest.makeRequest(get_all_notifications_request_string, serverRequest.notification_server, "notification");

                    if(answer_request != "")
                    {
                        var json = JObject.Parse(answer_request);

                        if ((string)json["code"] == "2")
                        {
                            Form1.chromeBrowser.ExecuteScriptAsync("showSessionExpiredAlert()");
                        }

                        answer.status = "success";

                        dynamic notifications = json["notifications"];

                        foreach (dynamic json_notify in notifications)
                        {
                            FrontendAPI.notify notify = new FrontendAPI.notify();

                            notify.title = json_notify.title;
                            String temp_content_html = json_notify.content_html;

                            temp_content_html = temp_content_html.Replace(@"""", "\"");
                            temp_content_html = temp_content_html.Replace(@"'", @"'");

                            notify.content_html = temp_content_html;

                            notify.date = json_notify.date;
                            notify.url = json_notify.url;
                            notify.status = json_notify.status;
                            notify.unique_id = json_notify.unique_id;

                            notify_list.Add(notify);
                        }
                    }


                }
                catch (Exception e)
                {
                    Logger.Exception(MethodInfo.GetCurrentMethod(), e);
                    answer.status = "error";
                }

                // OrderBy is stable, so entries with equal dates keep the order they were added
                // in.
                List<FrontendAPI.notify> notify_ordered = notify_list.OrderBy(o => o.date).ToList();
                answer.all_notifications = notify_ordered;

                // Serialized now, while all_notifications still holds the merged list and the
                // second request's status.
                string answer_json_all = JObject.FromObject(answer).ToString(Newtonsoft.Json.Formatting.None);

                // The per-game entry gets no notifications, only the first request's status.
                answer.all_notifications = empty_list;
                answer.status = game_status;

                string answer_json = JObject.FromObject(answer).ToString(Newtonsoft.Json.Formatting.None);

                // For game "x" this builds [{"x": {...}},{"all":{...}}], with game inserted into
                // the key as given.
                string final_json = "[{\"" + game + "\": " + answer_json + "},{\"all\":" + answer_json_all + "}]";

                // The JSON goes inside a single-quoted JavaScript string literal. Backslashes are
                // doubled so they survive, and quotes are escaped so they don't end the literal.
                // For example, it's becomes it\'s, and an escaped quote \" becomes \\", which
                // JavaScript reads back as \".
                string escaped_json = final_json.Replace("\\", "\\\\").Replace("'", "\\'");

                try
                {
                    // The callback receives the JSON as a string and must parse it itself.
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + escaped_json + "')");

                }
                catch (Exception e)
                {
                    Logger.Exception(MethodInfo.GetCurrentMethod(), e);
                    answer.status = "error";
                }
                return;

            });
            thread.Start();
        }
    }
}
