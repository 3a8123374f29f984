// Stand-in for the outside OpenSubtitlesHandler library that OSHanlder.cs uses, written from its
// callers. Each call is one POST of a JSON object to the service at ServiceAddress, with the user
// agent that SetUserAgent set, and answers JSON:
//   login  {username, password}                      -> {status, token}
//   search {token, queries: [SubtitleSearchParameters]} -> [{SubFileName, ZipDownloadLink}]
//   movies {query}                                    -> [{Title, ID}]
//   movie  {id}                                       -> {Title}
// A ZipDownloadLink answers the subtitle's archive. A failed call answers a plain MethodResponse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenSubtitlesHandler
{
    public interface IMethodResponse
    {
        string Name { get; set; }
        string Message { get; set; }
    }

    /// <summary>
    /// The answer of a log-in, or of a failed call.
    /// </summary>
    public class MethodResponse : IMethodResponse
    {
        public string Name { get; set; }
        public string Message { get; set; }
    }

    public class MethodResponseSubtitleSearch : MethodResponse
    {
        public List<SubtitleSearchResult> Results { get; set; }
    }

    public class SubtitleSearchResult
    {
        public string SubFileName { get; set; }
        public string ZipDownloadLink { get; set; }
    }

    public class MethodResponseMovieSearch : MethodResponse
    {
        public List<MovieSearchResult> Results { get; set; }
    }

    public class MovieSearchResult
    {
        public string Title { get; set; }
        public string ID { get; set; }
    }

    /// <summary>
    /// Name holds the movie's title.
    /// </summary>
    public class MethodResponseMovieDetails : MethodResponse
    {
    }

    public class SubtitleSearchParameters
    {
        public string SubLangaugeID { get; set; }
        public string MovieHash { get; set; }
        public long MovieByteSize { get; set; }
    }

    public static class Utilities
    {
        /// <summary>
        /// The service's movie hash: the file size plus the 64-bit little-endian sums of the first
        /// and the last 64 KiB, as 16 hex digits.
        /// </summary>
        public static string ComputeHash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                ulong hash = (ulong)stream.Length;
                byte[] buffer = new byte[65536];
                foreach (long start in new[] { 0, Math.Max(0, stream.Length - buffer.Length) })
                {
                    stream.Position = start;
                    int read = stream.Read(buffer, 0, buffer.Length);
                    for (int i = 0; i + 8 <= read; i += 8)
                        hash += BitConverter.ToUInt64(buffer, i);
                }
                return hash.ToString("x16");
            }
        }
    }

    public static class OpenSubtitles
    {
        /// <summary>
        /// The service's address, named only here.
        /// </summary>
        private const string ServiceAddress = "https://api.opensubtitles.org/";
        private static string userAgent;
        private static string token;

        public static void SetUserAgent(string agent)
        {
            userAgent = agent;
        }

        public static IMethodResponse LogIn(string username, string password, string agent)
        {
            userAgent = agent;
            return Call("login", new { username, password }, answer =>
            {
                token = (string)answer["token"];
                return new MethodResponse { Message = (string)answer["status"] };
            });
        }

        public static IMethodResponse SearchSubtitles(SubtitleSearchParameters[] parameters)
        {
            return Call("search", new { token, queries = parameters },
                answer => new MethodResponseSubtitleSearch { Results = answer.ToObject<List<SubtitleSearchResult>>() });
        }

        public static IMethodResponse SearchMoviesOnIMDB(string query)
        {
            return Call("movies", new { query },
                answer => new MethodResponseMovieSearch { Results = answer.ToObject<List<MovieSearchResult>>() });
        }

        public static IMethodResponse GetIMDBMovieDetails(string id)
        {
            return Call("movie", new { id }, answer => new MethodResponseMovieDetails { Name = (string)answer["Title"] });
        }

        private static IMethodResponse Call(string method, object request, Func<JToken, MethodResponse> read)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.UserAgent] = userAgent;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    MethodResponse response = read(JToken.Parse(client.UploadString(ServiceAddress + method, JsonConvert.SerializeObject(request))));
                    response.Name = response.Name ?? method;
                    return response;
                }
            }
            catch (WebException e)
            {
                return new MethodResponse { Name = method, Message = e.Message };
            }
        }
    }
}
