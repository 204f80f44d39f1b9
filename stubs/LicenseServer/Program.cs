// Stand-in for the licence server that LicenseClient talks to, which is outside this project.
// It speaks the client's protocol on an HttpListener: sign-in answers at once, without a
// password, for the one account given at its start, and as a licence server it always refuses.
//
//     mono LicenseServer.exe <prefix> [--account "email;name;company"] [--latest code=version]...
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args);
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts serving on the prefix in args[0]; closing the listener stops it.</summary>
        public static HttpListener Start(string[] args)
        {
            string[] account = null;
            var latest = new Dictionary<string, string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--account")
                    account = (args[i + 1] + ";;").Split(';');
                else if (args[i] == "--latest")
                    latest[args[i + 1].Split('=')[0]] = args[i + 1].Split('=')[1];
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Task.Run(() => ServeAsync(listener, args[0], account, latest));
            return listener;
        }

        private static async Task ServeAsync(HttpListener listener, string prefix, string[] account,
            Dictionary<string, string> latest)
        {
            string basePath = new Uri(prefix).AbsolutePath;
            string token = Guid.NewGuid().ToString("N");
            var codes = new HashSet<string>();
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch
                {
                    return;
                }

                HttpListenerRequest request = context.Request;
                string route = request.HttpMethod + " " + request.Url.AbsolutePath.Substring(basePath.Length);
                int status = 200;
                object body;
                if (route == "POST signin")
                {
                    string code = Guid.NewGuid().ToString("N");
                    codes.Add(code);
                    body = new { code, url = prefix + "signin/" + code };
                }
                else if (route.StartsWith("GET signin/"))
                {
                    if (account == null)
                    {
                        status = 403;
                        body = new { error = "signin_refused" };
                    }
                    else if (!codes.Contains(route.Substring("GET signin/".Length)))
                    {
                        status = 404;
                        body = new { error = "unknown_code" };
                    }
                    else
                    {
                        body = new { token };
                    }
                }
                else if (route == "GET account")
                {
                    if (account != null && request.Headers["Authorization"] == "Bearer " + token)
                    {
                        body = new { email = account[0], name = account[1], company = account[2] };
                    }
                    else
                    {
                        status = 401;
                        body = new { error = "unauthorized" };
                    }
                }
                else if (route == "GET catalog")
                {
                    body = latest;
                }
                else if (route == "POST heartbeat" || route == "GET entitlements" || route == "POST trial")
                {
                    status = 403;
                    body = new { error = "license_refused" };
                }
                else
                {
                    status = 404;
                    body = new { error = "not_found" };
                }

                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(json, 0, json.Length);
                context.Response.Close();
            }
        }
    }
}
