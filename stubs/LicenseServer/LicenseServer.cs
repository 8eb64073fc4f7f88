// Stand-in for the licence server: listens on a loopback address and answers every licence
// verification as a refused key (HTTP 404 with success false), as the real service does for a
// key it does not know. Start: mono LicenseServer.exe [http://127.0.0.1:8790/]
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseServerStandIn
{
    public static class LicenseServer
    {
        public const string DefaultPrefix = "http://127.0.0.1:8790/";

        private static readonly byte[] Refusal = Encoding.UTF8.GetBytes(
            "{\"success\":false,\"message\":\"That license does not exist for the provided product.\"}");

        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() => Serve(listener));
            return listener;
        }

        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(Refusal, 0, Refusal.Length);
                context.Response.Close();
            }
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            Start(prefix);
            Console.WriteLine("Licence server stand-in on " + prefix + ": every key is refused.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
