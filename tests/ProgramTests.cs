/*
 * xUnit tests of parts that make no web requests. They check that the JSON request templates load
 * with the expected address, method, headers and body, and that NameParser turns release file
 * names into titles. They also check that ExtractSub unpacks only .srt entries, flat, beside the
 * archive and refuses a second run. The last test writes the Explorer context-menu entry to the
 * registry and removes it.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace SubChan.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData("SubsceneSearchRequest", "https://subscene.com/subtitles/release?q=", "GET", "", "")]
        [InlineData("SubsmaxSearchRequest", "https://subsmax.com/subtitles-movie/", "GET", "", "")]
        [InlineData("ESSearchRequest", "https://english-subtitles.org/index.php", "POST", "", "do=search,story=")]
        [InlineData("ESDownloadRequest", "https://download.english-subtitles.org/dl-user.php", "POST",
            "Referer=https://english-subtitles.org/,Content-Type=application/x-www-form-urlencoded", "")]
        public void GetRequestReadsEachTemplate(string name, string uri, string method, string headers, string body)
        {
            // The template path is relative to the working directory and uses a Windows separator.
            RequestModel request = new ProcessJSON(@"JsonFiles\" + name + ".json").GetRequest();

            Assert.Equal(uri, request.Uri);
            Assert.Equal(method, request.Method);
            // Pairs are flattened to key=value and joined with commas, so their order is part of
            // the check, and an empty string means there are none.
            Assert.Equal(headers, string.Join(",", request.Headers.Select(h => h.Key + "=" + h.Value)));
            Assert.Equal(body, string.Join(",", request.Body.Select(b => b.Key + "=" + b.Value)));
        }

        [Fact]
        public void ParseFileNameReadsMoviesAndEpisodes()
        {
            NameParser parser = new NameParser();

            // The year and quality tags are dropped and the dots become spaces.
            Assert.Equal("The Matrix", parser.ParseFileName("The.Matrix.1999.1080p.BluRay.mkv"));
            // An episode code such as S02E03 is kept, and so is a season-only code such as S02.
            Assert.Equal("The Office S02E03", parser.ParseFileName("The.Office.S02E03.720p.HDTV.mkv"));
            Assert.Equal("The Office S02", parser.ParseFileName("The.Office.S02.720p.HDTV.mkv"));
        }

        [Fact]
        public void ExtractSubUnpacksOnlySubtitlesFlatAndOnlyOnce()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string archivePath = Path.Combine(folder, "subs.zip");
            using (ZipArchive archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                // One entry is at the root, one is in a subfolder, and one is not a subtitle.
                foreach (string entry in new[] { "a.srt", "cd2/b.srt", "readme.txt" })
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                        writer.Write("1");
            }
            OSHanlder handler = new OSHanlder();

            Assert.True(handler.ExtractSub(archivePath));
            // cd2/b.srt lands directly in the folder, readme.txt is not extracted, and the zip
            // stays.
            Assert.Equal(new[] { "a.srt", "b.srt", "subs.zip" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
            Assert.False(handler.ExtractSub(archivePath));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ContextMenuEntryIsAddedThenRemoved()
        {
            OSHanlder handler = new OSHanlder();

            handler.AddAppToMenuContext();
            try
            {
                Assert.True(handler.isAddedToContext());
                // Under ClassesRoot, * is the key for every file type, and GetValue("") reads the
                // key's default value.
                string command = (string)Registry.ClassesRoot.OpenSubKey(@"*\shell\SubChan\command").GetValue("");
                // Explorer replaces %1 with the clicked file, which MainWindow reads as args[1].
                Assert.EndsWith("SubChan.exe\" \"%1\"", command);
            }
            finally
            {
                // This runs even when an assertion fails, so the entry is not left behind.
                handler.RemoveAppFromMenuContext();
            }
            Assert.False(handler.isAddedToContext());
        }
    }
}
