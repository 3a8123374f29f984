// Stand-in server for the outside sites that the program talks to: subscene.com, subsmax.com,
// english-subtitles.org with download.english-subtitles.org, and the OpenSubtitles service as the
// OpenSubtitlesHandler stand-in calls it (api.opensubtitles.org). It listens on 127.0.0.1 only,
// takes the site's host as the first part of the path (http://127.0.0.1:PORT/subscene.com/...) and
// computes every answer from a library folder and the request:
//   LIBRARY/LANGUAGE/RELEASE.srt     a release of one CD, e.g. english/The.Matrix.1999.BluRay.srt
//   LIBRARY/LANGUAGE/RELEASE/*.srt   a release of as many CDs as it has files
//   LIBRARY/RELEASE.EXT              a video: its subtitles are the releases of the same name
// Start: mono SiteServer.exe LIBRARY PORT
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenSubtitlesHandler;

namespace SiteServer
{
    public class Release
    {
        public int Id;
        public string Language;
        public string Name;
        public string[] Files;
    }

    public static class Program
    {
        private static readonly ConcurrentDictionary<string, string> Sessions = new ConcurrentDictionary<string, string>();

        public static void Main(string[] args)
        {
            Start(args[0], int.Parse(args[1]));
            Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Answers requests on a background thread until the process ends.
        /// </summary>
        public static void Start(string library, int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            Answer(library, context);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                            context.Response.Abort();
                        }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        private static List<Release> Releases(string library)
        {
            List<Release> releases = new List<Release>();
            foreach (string language in Directory.GetDirectories(library).OrderBy(d => d, StringComparer.Ordinal))
            {
                foreach (string entry in Directory.GetFileSystemEntries(language).OrderBy(e => e, StringComparer.Ordinal))
                {
                    bool folder = Directory.Exists(entry);
                    if (folder || entry.EndsWith(".srt", StringComparison.OrdinalIgnoreCase))
                        releases.Add(new Release
                        {
                            Id = releases.Count,
                            Language = Path.GetFileName(language),
                            Name = folder ? Path.GetFileName(entry) : Path.GetFileNameWithoutExtension(entry),
                            Files = folder ? Directory.GetFiles(entry, "*.srt") : new[] { entry }
                        });
                }
            }
            return releases;
        }

        private static string[] Videos(string library)
        {
            return Directory.GetFiles(library).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// A title matches a name that holds it, spaces read as dots, in any case.
        /// </summary>
        private static bool Matches(string name, string title)
        {
            return name.IndexOf(title.Trim().Replace(' ', '.'), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Answer(string library, HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split(new[] { '/' }, 2);
            string site = parts[0], page = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            List<Release> releases = Releases(library);
            Func<string, Release> find = id => releases.ElementAtOrDefault(int.TryParse(id, out int n) ? n : -1);
            string html = null;

            if (page.StartsWith("download/") || page == "dl-user.php")
            {
                Release release = find(page == "dl-user.php" ? context.Request.QueryString["id"] : page.Substring(9));
                if (release != null && (page != "dl-user.php" || release.Name == context.Request.QueryString["sub"]))
                {
                    SendArchive(context, release);
                    return;
                }
            }
            else if (site == "subscene.com" && page == "subtitles/release")
            {
                html = string.Concat(releases.Where(r => Matches(r.Name, context.Request.QueryString["q"] ?? ""))
                    .Select(r => "<tr><td class=\"a1\"><a href=\"/subtitle/" + r.Id + "\">\n\t<span class=\"l r\">\n\t\t"
                        + char.ToUpper(r.Language[0]) + r.Language.Substring(1) + "\n\t</span>\n\t<span>\n\t\t" + r.Name + "\n\t</span>\n</a></td></tr>\n"));
                html = "<table>\n" + html + "</table>";
            }
            else if (site == "subscene.com" && page.StartsWith("subtitle/") && find(page.Substring(9)) != null)
                html = "<a href=\"/download/" + find(page.Substring(9)).Id + "\" id=\"downloadButton\">Download</a>";
            else if (site == "subsmax.com" && page.StartsWith("subtitles-movie/") && page.Contains("-"))
            {
                // The address ends in TITLE-LANGUAGE. Each result block is followed, two
                // elements on, by the row that holds its name.
                string title = page.Substring(16, page.LastIndexOf('-') - 16), language = page.Substring(page.LastIndexOf('-') + 1);
                html = string.Concat(releases.Where(r => r.Language == language && Matches(r.Name, title))
                    .Select(r => "<div class=\"subs-result\" id=\"sub-" + r.Id + "\">\n<span>" + r.Language + "</span>\n<span>" + r.Files.Length
                        + "</span>\n<div>\n<a href=\"https://subsmax.com/download/" + r.Id + "\">Download</a>\n</div>\n</div>\n<div class=\"subs-gap\"></div>\n"
                        + "<div class=\"subs-info\">\n<div><span>Name: </span>" + r.Name + "</div>\n</div>\n"));
            }
            else if (site == "english-subtitles.org" && page == "index.php")
            {
                string title = HttpUtility.ParseQueryString(body)["story"] ?? "";
                html = string.Concat(releases.Where(r => r.Language == "english" && Matches(r.Name, title))
                    .Select(r => "<div class=\"sub\"><h3>" + r.Name + "</h3><a class=\"subdl\" href=\"https://english-subtitles.org/subtitle/" + r.Id + "\">Download</a></div>\n"));
            }
            else if (site == "english-subtitles.org" && page.StartsWith("subtitle/") && find(page.Substring(9)) != null)
            {
                Release release = find(page.Substring(9));
                html = "<input type=\"hidden\" id=\"link\" value=\"" + release.Name + "\"><input type=\"hidden\" id=\"id\" value=\"" + release.Id + "\">";
            }
            else if (site == "api.opensubtitles.org")
            {
                SendJson(context, OpenSubtitlesAnswer(library, releases, page, body == "" ? new JObject() : JObject.Parse(body)));
                return;
            }

            Send(context, html == null ? 404 : 200, "text/html", Encoding.UTF8.GetBytes("<html><body>" + (html ?? "Not found") + "</body></html>"), null);
        }

        /// <summary>
        /// The service: any name may log in; the other calls need a session.
        /// </summary>
        private static JToken OpenSubtitlesAnswer(string library, List<Release> releases, string method, JObject request)
        {
            string[] videos = Videos(library);
            if (method == "login")
            {
                string token = Guid.NewGuid().ToString("N");
                Sessions[token] = (string)request["username"];
                return new JObject { ["status"] = "200 OK", ["token"] = token };
            }
            if (method == "search" && Sessions.ContainsKey((string)request["token"] ?? ""))
            {
                // A language code such as "eng" names the library's language folder it starts.
                return JArray.FromObject(
                    from query in request["queries"]
                    from video in videos
                    where Utilities.ComputeHash(video) == (string)query["MovieHash"] && new FileInfo(video).Length == (long)query["MovieByteSize"]
                    from release in releases
                    where release.Name == Path.GetFileNameWithoutExtension(video)
                        && release.Language.StartsWith((string)query["SubLangaugeID"], StringComparison.OrdinalIgnoreCase)
                    select new SubtitleSearchResult { SubFileName = Path.GetFileName(release.Files[0]), ZipDownloadLink = "https://api.opensubtitles.org/download/" + release.Id });
            }
            if (method == "movies")
                return JArray.FromObject(videos.Select((video, i) => new MovieSearchResult { Title = Path.GetFileNameWithoutExtension(video), ID = i.ToString() })
                    .Where(movie => Matches(movie.Title, (string)request["query"] ?? "")));
            if (method == "movie" && int.TryParse((string)request["id"], out int id) && id >= 0 && id < videos.Length)
                return new JObject { ["Title"] = Path.GetFileNameWithoutExtension(videos[id]) };
            return null;
        }

        private static void SendJson(HttpListenerContext context, JToken answer)
        {
            Send(context, answer == null ? 404 : 200, "application/json", Encoding.UTF8.GetBytes(answer == null ? "{}" : answer.ToString(Formatting.None)), null);
        }

        /// <summary>
        /// The release's .srt files in a zip built now.
        /// </summary>
        private static void SendArchive(HttpListenerContext context, Release release)
        {
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (string file in release.Files)
                    using (Stream entry = archive.CreateEntry(Path.GetFileName(file)).Open(), source = File.OpenRead(file))
                        source.CopyTo(entry);
            }
            Send(context, 200, "application/zip", zip.ToArray(), "attachment; filename=\"" + release.Name + ".zip\"");
        }

        private static void Send(HttpListenerContext context, int status, string type, byte[] body, string disposition)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            if (disposition != null)
                context.Response.AddHeader("Content-Disposition", disposition);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
