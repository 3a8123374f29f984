using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using OpenSubtitlesHandler;
using Xunit;

namespace SubChan.Tests
{
    /// <summary>
    /// Starts the stand-in server on a small library and points the sites' hosts at it.
    /// </summary>
    public class SiteFixture : IWebRequestCreate, IDisposable
    {
        /// <summary>
        /// This equals the video's base name, and the server pairs a video only with releases of
        /// exactly its name, so OpenSubtitles finds just this release.
        /// </summary>
        public const string Release = "The.Matrix.1999.1080p.BluRay";
        public readonly string Video;
        /// <summary>
        /// Both the library and every NewFolder result live under this folder, so Dispose removes
        /// them all.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly int port;

        public SiteFixture()
        {
            string library = NewFolder();
            // There are eight releases in all. Dutch NL comes first as id 0 in the server's
            // ordinal order, then the seven English ones as ids 1 to 7. Of these, 2CD is the only
            // one with two files, and all names hold The.Matrix.
            Write(library, @"english\" + Release + ".srt", @"english\The.Matrix.1999.2CD\cd1.srt", @"english\The.Matrix.1999.2CD\cd2.srt",
                @"dutch\The.Matrix.1999.NL.srt", @"english\The.Matrix.1999.Cut1.srt", @"english\The.Matrix.1999.Cut2.srt",
                @"english\The.Matrix.1999.Cut3.srt", @"english\The.Matrix.1999.Cut4.srt", @"english\The.Matrix.1999.Cut5.srt");
            // The fixed seed gives the same 200,000 bytes on every run. The server matches this
            // video only by its hash and size.
            byte[] video = new byte[200000];
            new Random(1).NextBytes(video);
            Video = Path.Combine(library, Release + ".mkv");
            File.WriteAllBytes(Video, video);

            // Port 0 lets the system pick a free port, which is read back and then released for
            // the server.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            SiteServer.Program.Start(library, port);
            // The registration is process-wide, so every test's WebRequest.Create call for these
            // hosts reaches the local server.
            foreach (string host in new[] { "subscene.com", "subsmax.com", "english-subtitles.org", "download.english-subtitles.org", "api.opensubtitles.org" })
                WebRequest.RegisterPrefix("https://" + host + "/", this);
        }

        public WebRequest Create(Uri uri)
        {
            return WebRequest.CreateHttp("http://127.0.0.1:" + port + "/" + uri.Host + uri.PathAndQuery);
        }

        public string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(root, Path.GetRandomFileName())).FullName;
        }

        public void Dispose()
        {
            // This is a recursive delete of the library and every test folder.
            Directory.Delete(root, true);
        }

        private static void Write(string folder, params string[] files)
        {
            foreach (string file in files)
            {
                // Names are written with backslashes and converted here, so the layout is built
                // the same on any platform.
                string path = Path.Combine(folder, file.Replace('\\', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file is a one-cue SRT whose text is its own relative name.
                File.WriteAllText(path, "1\n00:00:01,000 --> 00:00:02,000\n" + file + "\n");
            }
        }
    }

    public class SiteTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture site;

        public SiteTests(SiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public void SubsceneListsAtMostFiveEnglishReleases()
        {
            // The server's title search has no language filter, so all eight releases match. Five
            // are expected, and the Dutch one must not be among them.
            Dictionary<string, string> found = new SubsceneScraper().SearchSubs("The Matrix");

            Assert.Equal(5, found.Count);
            Assert.DoesNotContain("The.Matrix.1999.NL", found.Keys);
            Assert.StartsWith("https://subscene.com/subtitle/", found[SiteFixture.Release]);
        }

        [Fact]
        public void SubsmaxListsSingleCdReleasesOnly()
        {
            // The server lists the seven English releases, 2CD with a file count of 2. Five are
            // expected, and 2CD must not be among them.
            Dictionary<string, string> found = new SubsmaxScraper().SearchSubs("The Matrix");

            Assert.Equal(5, found.Count);
            Assert.DoesNotContain("The.Matrix.1999.2CD", found.Keys);
            Assert.True(found.ContainsKey(SiteFixture.Release));
        }

        [Fact]
        public void EnglishSubtitlesListsNamesWithTheirPages()
        {
            // The server reads the spaces as dots, so the title is The.Matrix.1999.Cut1, and only
            // that release holds it.
            Dictionary<string, string> found = new ApiCaller().SearchSubInESubtitles("The Matrix 1999 Cut1");

            Assert.Equal(new[] { "The.Matrix.1999.Cut1" }, found.Keys);
            Assert.StartsWith("https://english-subtitles.org/", found["The.Matrix.1999.Cut1"]);
        }

        [Fact]
        public void OpenSubtitlesFindsTheVideosSubtitlesByHashAndTitle()
        {
            OSHanlder handler = new OSHanlder();
            handler.Login();

            // The video's file name matches one release name exactly, so a single result is
            // expected.
            MethodResponseSubtitleSearch found = (MethodResponseSubtitleSearch)handler.SearchSubs(site.Video);
            Assert.Equal(SiteFixture.Release + ".srt", Assert.Single(found.Results).SubFileName);

            TextWriter standardOutput = Console.Out;
            StringWriter console = new StringWriter();
            Console.SetOut(console);
            handler.SearchOnIMDB("the matrix");
            Console.SetOut(standardOutput);
            // The library has one video, so its title is expected on two lines. Carriage returns
            // are stripped so that either line ending passes.
            Assert.Equal(SiteFixture.Release + "\n" + SiteFixture.Release + "\n", console.ToString().Replace("\r", ""));

            // A video of 2 GiB or more is searched too.
            string large = Path.Combine(site.NewFolder(), "large.mkv");
            using (FileStream stream = File.Create(large))
                stream.SetLength(1L << 31);
            Assert.NotNull(handler.SearchSubs(large));
        }

        [Theory]
        [InlineData("Subscene")]
        [InlineData("Subsmax")]
        [InlineData("english-subtitles")]
        [InlineData("OpenSubtitles")]
        public void DownloadUnpacksTheSubtitleBesideTheVideo(string siteName)
        {
            string folder = site.NewFolder();
            string video = Path.Combine(folder, SiteFixture.Release + ".mkv");
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            int progress = 0;
            worker.ProgressChanged += (sender, e) => progress = e.ProgressPercentage;
            // This gives "The Matrix 1999 1080p BluRay". Each site's search result is then looked
            // up by the dotted release name.
            string title = SiteFixture.Release.Replace('.', ' ');

            bool done;
            switch (siteName)
            {
                case "Subscene":
                    // The link comes from a search made without the worker, and only the download
                    // gets the worker that reports progress.
                    done = new SubsceneScraper(worker).DownloadSub(new SubsceneScraper().SearchSubs(title)[SiteFixture.Release], video);
                    break;
                case "Subsmax":
                    done = new SubsmaxScraper(worker).DownloadSub(new SubsmaxScraper().SearchSubs(title)[SiteFixture.Release], video);
                    break;
                case "english-subtitles":
                    done = new ApiCaller(worker).DownloadSub(new ApiCaller().SearchSubInESubtitles(title)[SiteFixture.Release], video);
                    break;
                default:
                    OSHanlder handler = new OSHanlder(worker);
                    handler.Login();
                    // The fixture's video is searched, but the second download targets this test's
                    // folder.
                    string link = ((MethodResponseSubtitleSearch)handler.SearchSubs(site.Video)).Results[0].ZipDownloadLink;
                    // An earlier download leaves no connection open for the next one to wait on.
                    Assert.True(handler.DownloadSub(link, Path.Combine(site.NewFolder(), "a.mkv")));
                    done = handler.DownloadSub(link, video);
                    break;
            }

            Assert.True(done);
            // The video itself is never created, so the folder must end up holding only the
            // subtitle, named after the release, with no archive left behind.
            Assert.Equal(new[] { Path.Combine(folder, SiteFixture.Release + ".srt") }, Directory.GetFiles(folder));
            // The last progress report must reach 100.
            Assert.Equal(100, progress);
        }

        [Fact]
        public void FailuresGiveEmptyResultsFalseOrNull()
        {
            // "No.Such.Film" is in no release or video name, so every search must come back empty.
            Assert.Empty(new SubsceneScraper().SearchSubs("No Such Film"));
            Assert.Empty(new SubsmaxScraper().SearchSubs("No Such Film"));
            Assert.Empty(new ApiCaller().SearchSubInESubtitles("No Such Film"));

            // Answers without a file name: a missing archive, page or subtitle.
            string video = Path.Combine(site.NewFolder(), "a.mkv");
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            // Ids run from 0 to 7, so id 99 gets the server's 404 page.
            Assert.False(new SubsmaxScraper(worker).DownloadSub("https://subsmax.com/download/99", video));
            File.Delete("err.html");
            // A download that fails at network level.
            Assert.False(new SubsmaxScraper(worker).DownloadSub("http://subsmax.invalid/download/1", video));
            Assert.False(new ApiCaller(worker).DownloadSub("https://english-subtitles.org/subtitle/99", video));
            Assert.False(new OSHanlder(worker).DownloadSub("https://api.opensubtitles.org/download/99", video));

            // For a file that does not exist, null is expected rather than an exception.
            Assert.Null(new OSHanlder().SearchSubs(Path.Combine(site.NewFolder(), "missing.mkv")));
        }
    }
}
