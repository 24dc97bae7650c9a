/*
 * Posts requests to the launcher's server with RestSharp and passes every answer through Answer.
 * Answer sets offlineMode, logs failures and keeps successful bodies in CacheStorage under the
 * caller's cache key. When the server can't be reached, a cached body stands in for the answer; an
 * error status gives an empty string. The class also builds endpoint addresses from the configured
 * server URL and checks whether a URL answers a HEAD request.
 */
using System;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using RestSharp;

namespace JaldeNia
{
    // the client of the launcher's server
    public static class serverRequest
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct get_notifications_request
        {
            public string method;
            public string game;
            public string lang;
            public string hwid;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct get_news_request
        {
            public string method;
            public string game;
            public string lang;
            public string hwid;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct list_game_files_request
        {
            public string game;
            public string version;
            public string mode;
            public int is_release;
            public string hwid;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct get_multilang_request
        {
            public string method;
            public string hwid;
            public string lang_code;
        }

        /// <summary>
        /// The endpoints are plain concatenations, so the configured URL needs a trailing slash:
        /// "host/" gives "host/api/news".
        /// </summary>
        private static readonly string ServerUrl = ConfigurationManager.AppSettings["ServerUrl"] ?? "";

        public static readonly string notification_server = ServerUrl + "api/notifications";
        public static readonly string news_server = ServerUrl + "api/news";
        public static readonly string get_game_update = ServerUrl + "api/game_update";
        public static readonly string dns_records = ServerUrl + "api/dns_records";
        public static readonly string get_proxy_list = ServerUrl + "api/proxy_list";
        public static readonly string get_multilang = ServerUrl + "api/multilang";

        // true while the server can't be reached
        public static bool offlineMode;

        public static string makeApiRequest(RestRequest request, string cache_key = "")
        {
            Logger.Method(MethodBase.GetCurrentMethod(), request.Resource, cache_key);
            // Any method already set on the request is replaced with POST. The request's resource
            // is resolved against ServerUrl.
            request.Method = Method.POST;
            return Answer(new RestClient(ServerUrl).Execute(request), cache_key);
        }

        public static string makeRequest(string json, string url, string cache_key)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), url, cache_key);
            var request = new RestRequest(Method.POST);
            // The JSON text is sent unchanged as the request body.
            request.AddParameter("application/json", json, ParameterType.RequestBody);
            return Answer(new RestClient(url).Execute(request), cache_key);
        }

        public static string get_url_download_server()
        {
            // Returns "" when the setting is missing.
            return ConfigurationManager.AppSettings["DownloadServerUrl"] ?? "";
        }

        public static bool CheckURL(string url)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), url);
            try
            {
                var request = WebRequest.Create(url);
                request.Method = "HEAD";
                // GetResponse throws WebException for error statuses, so those reach the catch.
                // Only 200 returns true; other success statuses such as 204 give false. Exceptions
                // of other types, such as the one for a malformed URL, are not caught.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException ex)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), ex, url);
                return false;
            }
        }

        private static string Answer(IRestResponse response, string cache_key)
        {
            // Only a transport failure, such as a timeout, counts as offline. An HTTP error status
            // still means the server was reached.
            offlineMode = response.ResponseStatus != ResponseStatus.Completed;
            if (offlineMode)
            {
                Logger.Error("server can't be reached: " + response.ErrorMessage);
                // Without a cache key there is nothing to fall back on.
                return cache_key == "" ? "" : CacheStorage.get_from_cache(cache_key);
            }
            if (!response.IsSuccessful)
            {
                Logger.Error("server answered " + (int)response.StatusCode + " to " + response.ResponseUri);
                return "";
            }
            // An empty body isn't cached, so it never overwrites the last good answer.
            if (cache_key != "" && response.Content != "")
            {
                CacheStorage.put_to_cache(cache_key, response.Content);
            }
            return response.Content;
        }
    }
}
