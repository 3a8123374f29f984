/*
 * Lets the user pick a video, from the first command-line argument or a file dialog, and guesses a
 * search title from its file name. A search queries three title-based sites and OpenSubtitles,
 * which searches by the video file, and gathers everything into one list of Result rows bound to
 * ResultList. A download chooses the downloader by the row's Site label and runs it on a
 * BackgroundWorker, which drives the progress bar and the status text. videoPath and loggedIn are
 * the only state kept between clicks, and a checkbox adds or removes the Explorer context-menu
 * entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using OpenSubtitlesHandler;

namespace SubChan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One found subtitle: its site, its name and the link its site's class downloads.
        /// </summary>
        public class Result
        {
            public string Site { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Download_Click passes this unchanged as the first argument of the chosen
            /// downloader's DownloadSub.
            /// </summary>
            public string Link { get; set; }
        }

        /// <summary>
        /// Set only by OpenVideo. Download_Click does nothing while it is null, and Search_Click
        /// hands it as it is to the OpenSubtitles search.
        /// </summary>
        private string videoPath;
        /// <summary>
        /// This is set right after Login returns, so Login runs at most once per window. If Login
        /// throws, the flag stays false and the next search tries again.
        /// </summary>
        private bool loggedIn;

        public MainWindow()
        {
            InitializeComponent();

            // The Explorer entry passes the clicked file as the first argument.
            string[] args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the program itself at index 0, so the file is at index 1 and
            // any further arguments are ignored.
            if (args.Length > 1)
                OpenVideo(args[1]);

            // isAddedToContext opens the key writable, which can fail without administrator rights.
            try
            {
                ContextMenuBox.IsChecked = new OSHanlder().isAddedToContext();
            }
            catch (Exception)
            {
                // Any failure leaves the box unchecked instead of stopping the window from
                // opening.
                ContextMenuBox.IsChecked = false;
            }
        }

        private void OpenVideo(string path)
        {
            videoPath = path;
            VideoPath.Text = path;
            // For The.Matrix.1999.1080p.BluRay.mkv the tests expect The Matrix. When the parser
            // gives null, C:\v\clip.mkv gives clip. Search_Click reads the title from this box,
            // not from the path.
            TitleBox.Text = new NameParser().ParseFileName(path) ?? Path.GetFileNameWithoutExtension(path);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // ShowDialog returns a nullable bool, and a cancelled dialog gives false, so only a
            // chosen file is opened.
            if (dialog.ShowDialog() == true)
                OpenVideo(dialog.FileName);
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            string title = TitleBox.Text;
            List<Result> results = new List<Result>();
            // Each label here must equal a case label in Download_Click, or the row's download
            // falls through to OSHanlder.
            AddResults(results, "Subscene", new SubsceneScraper().SearchSubs(title));
            AddResults(results, "Subsmax", new SubsmaxScraper().SearchSubs(title));
            AddResults(results, "english-subtitles", new ApiCaller().SearchSubInESubtitles(title));

            // The service wants a session, so log in once per run before the first search.
            OSHanlder osHandler = new OSHanlder();
            if (!loggedIn)
            {
                osHandler.Login();
                loggedIn = true;
            }
            // The as-cast gives null for any other response type, and then no OpenSubtitles rows
            // are added.
            MethodResponseSubtitleSearch found = osHandler.SearchSubs(videoPath) as MethodResponseSubtitleSearch;
            if (found != null)
            {
                foreach (SubtitleSearchResult sub in found.Results)
                    results.Add(new Result { Site = "OpenSubtitles", Name = sub.SubFileName, Link = sub.ZipDownloadLink });
            }

            // A new list replaces the rows of the earlier search.
            ResultList.ItemsSource = results;
            // For example, three rows show "3 subtitles found."
            StatusText.Text = results.Count == 0 ? "No subtitles found." : results.Count + " subtitles found.";
        }

        private static void AddResults(List<Result> results, string site, Dictionary<string, string> found)
        {
            // Dictionary keys are unique, so a site gives at most one row per subtitle name.
            foreach (KeyValuePair<string, string> sub in found)
                results.Add(new Result { Site = site, Name = sub.Key, Link = sub.Value });
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            Result selected = ResultList.SelectedItem as Result;
            if (selected == null || videoPath == null)
                return;

            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            Func<string, string, bool> download;
            // Any label not listed, which in Search_Click is only "OpenSubtitles", goes to
            // OSHanlder.
            switch (selected.Site)
            {
                // Each downloader gets the worker, so any progress it reports reaches the bar
                // through ProgressChanged.
                case "Subscene": download = new SubsceneScraper(worker).DownloadSub; break;
                case "Subsmax": download = new SubsmaxScraper(worker).DownloadSub; break;
                case "english-subtitles": download = new ApiCaller(worker).DownloadSub; break;
                default: download = new OSHanlder(worker).DownloadSub; break;
            }
            // The path is copied at click time, so a video opened during the download does not
            // change where the running download writes.
            string path = videoPath;
            // This runs on a pool thread; its bool result is read in RunWorkerCompleted.
            worker.DoWork += (s, args) => args.Result = download(selected.Link, path);
            worker.ProgressChanged += (s, args) => DownloadProgress.Value = args.ProgressPercentage;
            // Error is checked first because reading Result after DoWork threw raises an
            // exception. When started from the UI thread, this handler and ProgressChanged run on
            // it and may touch controls.
            worker.RunWorkerCompleted += (s, args) => StatusText.Text =
                args.Error != null ? "Download error: " + args.Error.Message :
                (bool)args.Result ? "Download done." : "Download failed.";
            DownloadProgress.Value = 0;
            StatusText.Text = "Downloading " + selected.Name + "...";
            worker.RunWorkerAsync();
        }

        private void ContextMenuBox_Click(object sender, RoutedEventArgs e)
        {
            OSHanlder osHandler = new OSHanlder();
            // The click has already toggled IsChecked. Without the rights, the next line toggles
            // it back, so this copy keeps its old state. With the rights, the new state decides
            // whether the entry is added or removed.
            if (!App.IsRunAsAdmin())
            {
                // Without the rights, relaunch elevated; the new copy shows the box again.
                ContextMenuBox.IsChecked = !ContextMenuBox.IsChecked;
                osHandler.SelfElevate(false);
            }
            else if (ContextMenuBox.IsChecked == true)
                osHandler.AddAppToMenuContext();
            else
                osHandler.RemoveAppFromMenuContext();
        }
    }
}
