// Stand-in for CefSharp, the embedded Chromium browser (Windows-only, not served): not a renderer.
// It holds only what the launcher calls, and does the host's part for the launcher's pages:
// it reads calls from standard input, one JSON array a line (["getNews","l2rOld","ru","showNews"]),
// calls that public method of the registered object with each value converted to its parameter's
// type and prints what it returns; it prints each script the launcher runs ("script: ...") and
// each page it loads ("load: ...").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    public interface IWebBrowser
    {
        string Address { get; }
    }

    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            Console.WriteLine("script: " + script);
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly List<object> boundObjects = new List<object>();
        private readonly Stack<string> history = new Stack<string>();

        public string Address { get; private set; }

        public ChromiumWebBrowser(string address)
        {
            Load(address);
        }

        public void Load(string address)
        {
            if (Address != null)
                history.Push(Address);
            Address = address;
            Console.WriteLine("load: " + address);
        }

        public void Back()
        {
            if (history.Count == 0)
                return;
            Address = history.Pop();
            Console.WriteLine("load: " + Address);
        }

        // the object the pages call, under the name they know it by
        public void RegisterJsObject(string name, object objectToBind)
        {
            boundObjects.Add(objectToBind);
        }

        // one call of a page: a JSON array of the method's name and its arguments; answers what it returns
        public string Call(string line)
        {
            var call = JArray.Parse(line);
            var name = (string)call[0];
            foreach (var bound in boundObjects)
            {
                var method = bound.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length >= call.Count - 1
                        && m.GetParameters().Skip(call.Count - 1).All(p => p.IsOptional));
                if (method == null)
                    continue;
                var args = method.GetParameters()
                    .Select((p, i) => i + 1 < call.Count ? call[i + 1].ToObject(p.ParameterType) : p.DefaultValue)
                    .ToArray();
                var result = method.Invoke(bound, args);
                if (method.ReturnType == typeof(void))
                    return null;
                return result as string ?? JsonConvert.SerializeObject(result);
            }
            throw new MissingMethodException("no public method " + name + " with " + (call.Count - 1) + " arguments");
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            new Thread(ReadCalls) { IsBackground = true }.Start();
        }

        private void ReadCalls()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim() == "")
                    continue;
                try
                {
                    var answer = Call(line);
                    if (answer != null)
                        Console.WriteLine(answer);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + (e.InnerException ?? e).Message);
                }
            }
        }
    }
}
