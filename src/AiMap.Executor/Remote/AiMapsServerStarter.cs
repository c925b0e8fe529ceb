using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using AiMap.Common;

namespace AiMap.Executor.Remote
{
    /// <summary>
    /// Serves map runs to other machines over HTTP: GET /?map=PATH, optionally with csv=PATH for
    /// a filtered data-set run, and GET /stop.
    /// </summary>
    public class AiMapsServerStarter
    {
        // Consecutive failed requests after which the server gives up.
        private const int MaxErrorsInARow = 10;

        /// <summary>
        /// Serves until /stop, which sets ret to true, or until too many requests in a row fail,
        /// which leaves it false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunAiMapsServer(ref bool ret)
        {
            using var listener = new HttpListener();
            string url = ConfigurationManager.AppSettings.Get("ServerUrl");
            listener.Prefixes.Add(url);
            listener.Start();
            ConsoleUtility.WriteLine("AiMaps server listening on " + url);
            int errors = 0;
            while (errors < MaxErrorsInARow)
            {
                HttpListenerContext context = listener.GetContext();
                bool stop = context.Request.Url.AbsolutePath == "/stop";
                string reply = "Stopping";
                try
                {
                    if (!stop)
                    {
                        reply = RunMap(context.Request.QueryString);
                    }

                    errors = 0;
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    reply = ex.Message;
                    errors++;
                }

                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                if (stop)
                {
                    ret = true;
                    return;
                }
            }

            ret = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string RunMap(NameValueCollection query)
        {
            string map = query["map"] ?? throw new ArgumentException("Require argument map.");
            if (query["csv"] == null)
            {
                MapExecutor.Execute(map);
                return "Passed";
            }

            IList<Exception> exceptions = MapExecutor.ExecuteWithCsvFiltered(map, query["csv"]);
            return exceptions.Count == 0
                ? "Passed"
                : string.Join(Environment.NewLine, exceptions.SelectMany(e => e.Data.Keys.Cast<object>().Append(e.Message)));
        }
    }
}
