// Stand-in for the licence portal, a server that cannot be had here. It listens on 127.0.0.1 and
// always refuses licences: POST enroll.php and heartbeat.php answer 403, <base>/etikettendruck/<slug>/lizenz.lic
// answers 404; it never hands out or writes a licence or key. Updates work for real: update.php names the
// newest EtikettenDruck-<version>.exe of its update folder that is newer than the version asked for
// ("version=" and "datei=" lines, or 204), and /updates/<file> serves that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lizenzportal
{
    /// The portal itself, so that tests can run it in-process.
    public sealed class ErsatzPortal
    {
        HttpListener listener;
        string folder;

        /// prefix e.g. "http://127.0.0.1:8077/"; folder holds the EtikettenDruck-<version>.exe files.
        public void Start(string prefix, string folder)
        {
            this.folder = folder;
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }            // stopped
                    var ignored = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                if (path.EndsWith("/enroll.php"))
                    Send(response, 403, "Dieses Ersatz-Lizenzportal nimmt keine Anmeldungen an.");
                else if (path.EndsWith("/heartbeat.php"))
                    Send(response, 403, "Dieses Ersatz-Lizenzportal nimmt keine Lebenszeichen an.");
                else if (path.EndsWith("/update.php"))
                    Offer(context);
                else if (path.Contains("/updates/"))
                    Serve(response, Path.GetFileName(Uri.UnescapeDataString(path)));
                else if (path.EndsWith("/lizenz.lic"))
                    Send(response, 404, "Für diesen Arbeitsplatz gibt es keine Lizenz.");
                else
                    Send(response, 404, "Nicht gefunden.");
            }
            catch (Exception ex)
            {
                try { Send(response, 500, ex.Message); } catch (Exception) { }
            }
            finally { response.Close(); }
        }

        void Offer(HttpListenerContext context)
        {
            Version asked;
            if (!Version.TryParse(context.Request.QueryString["version"] ?? "", out asked))
                asked = new Version(0, 0);
            var newest = Files().Where(f => f.Item1 > asked).OrderByDescending(f => f.Item1).FirstOrDefault();
            if (newest == null)
            {
                context.Response.StatusCode = 204;
                return;
            }
            var name = Path.GetFileName(newest.Item2);
            Send(context.Response, 200, "version=" + name.Substring(15, name.Length - 19) + "\n"
                + "datei=" + new Uri(context.Request.Url, "updates/" + Uri.EscapeDataString(name)) + "\n");
        }

        void Serve(HttpListenerResponse response, string name)
        {
            var file = Files().FirstOrDefault(f => Path.GetFileName(f.Item2) == name);
            if (file == null)
            {
                Send(response, 404, "Datei nicht gefunden.");
                return;
            }
            var bytes = File.ReadAllBytes(file.Item2);
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// The offered files with the version from their names.
        List<Tuple<Version, string>> Files()
        {
            var files = new List<Tuple<Version, string>>();
            if (Directory.Exists(folder))
                foreach (var f in Directory.GetFiles(folder, "EtikettenDruck-*.exe"))
                {
                    Version v;
                    if (Version.TryParse(Path.GetFileNameWithoutExtension(f).Substring(15), out v))
                        files.Add(Tuple.Create(v, f));
                }
            return files;
        }

        static void Send(HttpListenerResponse response, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Aufruf: mono Lizenzportal.exe PORT [UPDATE-ORDNER]");
                return 2;
            }
            var folder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates"));
            Directory.CreateDirectory(folder);
            new ErsatzPortal().Start("http://127.0.0.1:" + port + "/", folder);
            Console.WriteLine("Ersatz-Lizenzportal: ETIKETTENDRUCK_PORTAL=http://127.0.0.1:{0}/lic", port);
            Console.WriteLine("Updates aus {0} (Dateien EtikettenDruck-<version>.exe). Beenden mit Strg+C.", folder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
