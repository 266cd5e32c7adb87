// Stand-in for the BUDS2 data, licence and download servers, which can't be had here: an HTTP
// server on 127.0.0.1 only. The data server publishes the build number it is given, the licence
// server always refuses, and the download address serves the given file as the installer.
// Start: BUDS2_Server.exe <port> <build number> <installer file>
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace BUDS2
{
    public class StubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly int build;
        private readonly string installer;

        public StubServer(int port, int build, string installer)
        {
            this.build = build;
            this.installer = installer;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            try
            {
                while (listener.IsListening)
                {
                    Answer(listener.GetContext());
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Answer(HttpListenerContext context)
        {
            NameValueCollection form;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            }

            byte[] body;
            switch (context.Request.Url.AbsolutePath)
            {
                case "/app/buds2data":
                    body = Encoding.UTF8.GetBytes(form["action"] == "get" && form["parameter"] == "build_number"
                        ? "{\"status\":\"0\",\"value\":\"" + build + "\"}"
                        : "{\"status\":\"1\",\"message\":\"Unknown request\"}");
                    break;
                case "/app/buds2server":
                    body = Encoding.UTF8.GetBytes("{\"status\":\"1\",\"licenses\":[]}");
                    break;
                case "/download/BUDS2/BUDS2_Setup.exe":
                    body = File.ReadAllBytes(installer);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    body = new byte[0];
                    break;
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            using (new StubServer(int.Parse(args[0]), int.Parse(args[1]), args[2]))
            {
                Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
