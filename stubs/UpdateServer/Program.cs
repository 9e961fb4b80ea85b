// Stand-in for the live update server at <host>/client/liveupdate/: it listens on 127.0.0.1, points
// liveupdatehost in the registry at itself, and answers each manifest request from the latest
// versions given on its command line.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace UpdateServer
{
    public static class Program
    {
        /// <summary>
        /// stubs/AutomaticUpdate xors the number with this key.
        /// </summary>
        private const int Key = 0x2A5F3C1;

        private static readonly string[] Headers = { "devID", "mID", "logF", "sID", "idxO", "maniVer" };

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <port> <latest updater version> <latest vibe version>");
                return 2;
            }
            HttpListener listener = Start(int.Parse(args[0]));
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            Serve(listener, args[1], args[2], Console.Out);
            return 0;
        }

        public static HttpListener Start(int port)
        {
            string host = "http://127.0.0.1:" + port;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(host + "/client/liveupdate/");
            listener.Start();
            RegistryKey key = Registry.CurrentUser.CreateSubKey("software\\briveria\\vibe");
            key.SetValue("liveupdatehost", host);
            key.Close();
            return listener;
        }

        /// <summary>
        /// Answers requests until the listener is closed, writing each request's headers and body to log.
        /// </summary>
        public static void Serve(HttpListener listener, string updateVersion, string vibeVersion, TextWriter log)
        {
            while (true)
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
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                foreach (string name in Headers)
                {
                    log.WriteLine(name + ": " + context.Request.Headers[name]);
                }
                log.WriteLine(body);
                log.Flush();
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(body);
                XmlElement request = doc.DocumentElement;
                int number = int.Parse(request["encryptnum"].InnerText) ^ Key;
                string latest = request["productcode"].InnerText == "update" ? updateVersion : vibeVersion;
                int required = request["manifestversion"].InnerText == latest ? 0 : 1;
                byte[] answer = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><manifest><deencryptnum>"
                    + number + "</deencryptnum><updaterequired>" + required + "</updaterequired></manifest>");
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
