// Stand-in for the PrilaRel licence server (not the real one): it listens on the address given on
// its command line (default http://127.0.0.1:8765/) and answers every request with a refusal.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenseServer
{
    public static class Program
    {
        public const string Refusal = "Сервер лицензий отклонил запрос: ключ не найден.";

        public static int Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            using (var listener = Start(prefix))
            {
                Console.WriteLine("Сервер лицензий (заглушка) слушает " + prefix + "; Enter — выход.");
                Console.ReadLine();
            }
            return 0;
        }

        /// <summary>Starts listening; each request is read and refused with a JSON answer.</summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, listener);
            return listener;
        }

        private static void OnRequest(IAsyncResult ar)
        {
            var listener = (HttpListener)ar.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(OnRequest, listener);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                return; // stopped
            }
            using (var reader = new StreamReader(context.Request.InputStream)) reader.ReadToEnd();
            var body = Encoding.UTF8.GetBytes("{\"Accepted\":false,\"Message\":\"" + Refusal + "\"}");
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.StatusCode = 403;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
