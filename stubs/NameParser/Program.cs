// Stand-in for the outside release-name parser that NameParser.cs runs as NameParser\NameParser.exe.
// It reads a release name such as The.Office.S02E03.720p.HDTV and prints one line of single-quoted
// keys and values: {'title': 'The Office', 'season': 2, 'episode': 3}.
using System;
using System.Text.RegularExpressions;

namespace NameParser
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string name = string.Join(" ", args);
            // The title runs up to the first episode mark, year or quality tag.
            Match end = Regex.Match(name, @"[ ._\-\[(]+(S\d+(E\d+)?|(19|20)\d\d|\d{3,4}p|HDTV|BluRay|BRRip|DVDRip|WEB|x264|x265)\b", RegexOptions.IgnoreCase);
            string title = Regex.Replace(end.Success ? name.Substring(0, end.Index) : name, @"[._]+", " ").Trim();
            string line = "{'title': '" + title.Replace("'", "\\'") + "'";

            // A season pack such as The.Office.S02.720p has a season and no episode.
            Match episode = Regex.Match(name, @"\bS(\d+)(E(\d+))?\b", RegexOptions.IgnoreCase);
            if (episode.Success)
                line += ", 'season': " + int.Parse(episode.Groups[1].Value);
            if (episode.Groups[3].Success)
                line += ", 'episode': " + int.Parse(episode.Groups[3].Value);
            Console.WriteLine(line + "}");
        }
    }
}
