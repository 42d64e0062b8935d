// Stand-in for the software library web server (the real one cannot be had): a small HTTP server
// on 127.0.0.1 answering what SoftList and DownloaderThread ask, from a folder of program files
// (.tap, .tzx, .sna, .lsn). Beside a program <name>.<ext> may lie its description <name>.txt
// (key=value lines with the list's keys: name, year, cat, hw, loadm, rate, prate, ts, info) and its
// preview <name>.jpg; version.txt holds the latest program version.
//   isonline.php?ver=  "ok"              version.php   version.txt
//   list.php?cat=      the programs of a category ("all": every one) as fname=<name>;name=...;fe=<ext>;...
//   dtx/<name>.dtx     the program file packed as LZMA-alone    prev/<name>.jpg   the preview
//   stat.php?nm=       counts a download of <name> and answers the count
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using SevenZip.Compression.LZMA;

namespace LibraryServer
{
    public class Server
    {
        static readonly string[] Extensions = { ".tap", ".tzx", ".sna", ".lsn" };
        readonly string Folder;
        readonly HttpListener Listener = new HttpListener();
        readonly Dictionary<string, int> Downloads = new Dictionary<string, int>();

        public Server(string folder, int port)
        {
            Folder = folder;
            Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>Usage: library-server.exe port folder</summary>
        static void Main(string[] args)
        {
            new Server(args[1], int.Parse(args[0])).Start();
            Console.WriteLine("Library server on http://127.0.0.1:" + args[0] + "/ for " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Listener.Start();
            Thread serve = new Thread(Serve);
            serve.IsBackground = true;
            serve.Start();
        }

        public void Stop()
        {
            Listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = Listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                byte[] reply = Answer(context.Request);
                Console.WriteLine(context.Request.Url.PathAndQuery + (reply == null ? " not found" : " " + reply.Length + " bytes"));
                context.Response.StatusCode = reply == null ? 404 : 200;
                if (reply != null) context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        byte[] Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            string name = Path.GetFileNameWithoutExtension(path);
            if (path == "/isonline.php") return Encoding.ASCII.GetBytes("ok");
            if (path == "/version.php")
                return Encoding.ASCII.GetBytes(File.Exists(Path.Combine(Folder, "version.txt")) ? File.ReadAllText(Path.Combine(Folder, "version.txt")).Trim() : "");
            if (path == "/list.php") return Encoding.GetEncoding("iso-8859-2").GetBytes(List(request.QueryString["cat"] ?? "all"));
            if (path == "/stat.php")
            {
                string program = request.QueryString["nm"] ?? "";
                lock (Downloads)
                {
                    Downloads[program] = Downloads.ContainsKey(program) ? Downloads[program] + 1 : 1;
                    return Encoding.ASCII.GetBytes(Downloads[program].ToString());
                }
            }
            string file = ProgramFile(name);
            if (path.StartsWith("/dtx/") && path.EndsWith(".dtx") && file != null) return SevenZipHelper.Compress(File.ReadAllBytes(file));
            if (path.StartsWith("/prev/") && path.EndsWith(".jpg") && file != null && File.Exists(Path.ChangeExtension(file, ".jpg")))
                return File.ReadAllBytes(Path.ChangeExtension(file, ".jpg"));
            return null;
        }

        /// <summary>The program file of the name (any case), or null.</summary>
        string ProgramFile(string name)
        {
            foreach (string file in Directory.GetFiles(Folder))
                if (Array.IndexOf(Extensions, Path.GetExtension(file).ToLower()) >= 0
                    && string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
                    return file;
            return null;
        }

        /// <summary>
        /// The list of the category, all fields joined by ';' (no ';' after the last: SoftList reads a
        /// record's last field up to the next ';' or the end). A record starts fname, name.
        /// </summary>
        string List(string category)
        {
            List<string> fields = new List<string>();
            string[] files = Directory.GetFiles(Folder);
            Array.Sort(files);
            foreach (string file in files)
            {
                string ext = Path.GetExtension(file).ToLower();
                if (Array.IndexOf(Extensions, ext) < 0) continue;
                string name = Path.GetFileNameWithoutExtension(file);
                Dictionary<string, string> info = new Dictionary<string, string> { { "name", name }, { "cat", "Game" } };
                string description = Path.ChangeExtension(file, ".txt");
                if (File.Exists(description))
                    foreach (string line in File.ReadAllLines(description))
                        if (line.IndexOf('=') > 0)
                            info[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1).Replace(";", ",");
                if (category != "all" && !string.Equals(info["cat"], category, StringComparison.OrdinalIgnoreCase)) continue;
                long size = new FileInfo(file).Length;
                fields.Add("fname=" + name);
                fields.Add("name=" + info["name"]);
                fields.Add("fe=" + ext);
                fields.Add("size=" + (size >= 1024 ? size / 1024 + "KB" : size + " B"));
                foreach (KeyValuePair<string, string> field in info)
                    if (field.Key != "name" && field.Key != "fname" && field.Key != "fe" && field.Key != "size")
                        fields.Add(field.Key + "=" + field.Value);
            }
            return string.Join(";", fields);
        }
    }
}
