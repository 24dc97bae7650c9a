// Stand-in for the launcher's server (the game's server is not rebuilt): an HttpListener on port 80
// of this machine that answers each request from a data folder named at its start.
// For a request to path P it answers the file <data>/P.<v>.json, v being the request's game, then
// lang_code, then mode value (form or JSON field), else <data>/P.json, else <data>/P as it is
// (game files to download); 404 when none. HEAD answers the same without the body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace LauncherServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var data = Path.GetFullPath(args.Length > 0 ? args[0] : "server-data");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:80/");
            listener.Start();
            Console.WriteLine("serving " + data + " on port 80");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, data);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Answer(HttpListenerContext context, string data)
        {
            var request = context.Request;
            var path = Path.Combine(data, Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/'));
            var values = Values(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
            var file = new[] { "game", "lang_code", "mode" }
                .Where(values.ContainsKey)
                .Select(name => path + "." + values[name] + ".json")
                .Concat(new[] { path + ".json", path })
                .FirstOrDefault(File.Exists);
            Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " -> " + (file ?? "404"));
            if (file == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            var body = File.ReadAllBytes(file);
            context.Response.ContentType = file.EndsWith(".json") ? "application/json" : "application/octet-stream";
            context.Response.ContentLength64 = body.Length;
            if (request.HttpMethod != "HEAD")
            {
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
        }

        // the fields of a JSON body, or of a form
        private static Dictionary<string, string> Values(string body)
        {
            var values = new Dictionary<string, string>();
            if (body.TrimStart().StartsWith("{"))
            {
                foreach (var field in JObject.Parse(body).Properties().Where(p => p.Value.Type != JTokenType.Null))
                {
                    values[field.Name] = field.Value.ToString();
                }
                return values;
            }
            foreach (var pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                values[Decode(parts[0])] = parts.Length > 1 ? Decode(parts[1]) : "";
            }
            return values;
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}
