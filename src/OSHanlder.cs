/*
 * Finds, downloads and unpacks English subtitles for a video through the OpenSubtitlesHandler
 * library, and manages an Explorer context-menu entry for the program. A search builds its
 * parameters from the video's hash and byte size. The caller then passes a download link and the
 * video path to DownloadSub, which saves the archive beside the video, hands it to ExtractSub and
 * deletes it. DownloadSub reports progress through the worker given to the first constructor. The
 * registry methods write under HKEY_CLASSES_ROOT, and SelfElevate can relaunch the program with
 * administrator rights.
 */
using OpenSubtitlesHandler;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Net;
using System.Net.Mime;


namespace SubChan
{
    public class OSHanlder
    {
        /// <summary>
        /// Receives DownloadSub's progress percentages; only the first constructor sets it.
        /// </summary>
        private BackgroundWorker OSHanlderThread;
        public OSHanlder(BackgroundWorker OSHanlderThread)
        {
            this.OSHanlderThread = OSHanlderThread;
        }

        public OSHanlder()
        {

        }


        public void Login()
        {
            string username = "YOUR_USERNAME";
            string password = "YOUR_PASSWORD";
            string userAgent = "TemporaryUserAgent";
            // The user agent is set globally before LogIn and also passed to it; the server's
            // reply message is only printed.
            OpenSubtitles.SetUserAgent(userAgent);

            var loginResponse = OpenSubtitles.LogIn(username, password, userAgent);
            Console.WriteLine(loginResponse.Message);
        }


        /// <summary>
        /// Returns null instead of throwing when hashing or the search fails, for example for a
        /// missing file, so callers must check for null.
        /// </summary>
        public IMethodResponse SearchSubs(string key)
        {
            try
            {
                SubtitleSearchParameters subData = GenerateMovieHashData(key);
                var subResponse = OpenSubtitles.SearchSubtitles(new[] { subData });
                return subResponse;

            }
            catch (Exception)
            {
                return null;

            }

        }



        //this function take the path as input and returns the mvoie hashcode with the byte size of the movie 
        public SubtitleSearchParameters GenerateMovieHashData(string filepath)
        {
            // The language is fixed to English. FileInfo.Length throws for a missing file, which
            // SearchSubs turns into null.
            SubtitleSearchParameters subData = new SubtitleSearchParameters();

            FileInfo fi = new FileInfo(filepath);

            subData.SubLangaugeID = "eng";
            subData.MovieHash = Utilities.ComputeHash(filepath);
            subData.MovieByteSize = fi.Length;

            return subData;
        }



        /// <summary>
        /// Reports progress as 5, 20, 40, 60, 80 and then 100, and also reports 100 on failure so
        /// the bar completes. It returns true once the archive is deleted, whatever ExtractSub
        /// returned.
        /// </summary>
        public bool DownloadSub(string link, string path)
        {
            //Report to BackgroundWorker our Progress 
            OSHanlderThread.ReportProgress(5);

            try
            {
                using (WebClient wc = new WebClient())
                {
                    // This first request is opened and closed only to fill ResponseHeaders, so the
                    // server's file name is known before the real download; the link is therefore
                    // fetched twice.
                    wc.OpenRead(link).Close();
                    OSHanlderThread.ReportProgress(20);


                    //extracting the actual name of the single subtitle inside the zip file
                    var filename = Path.GetFileName(new ContentDisposition(wc.ResponseHeaders["content-disposition"]).FileName);
                    // Path.GetFileName drops any directory part of the server's name; an empty
                    // name, "." or ".." would point at the folder itself. The throw lands in the
                    // catch and yields false, and a missing header already throws on the line
                    // above.
                    if (String.IsNullOrEmpty(filename) || filename == "." || filename == "..")
                        throw new IOException("Invalid subtitle file name.");
                    OSHanlderThread.ReportProgress(40);

                    //add the target file path as a query string parameter of the request
                    wc.QueryString.Add("file", Path.GetDirectoryName(path) + "\\" + filename);
                    OSHanlderThread.ReportProgress(60);

                    //downloading the actual zip file
                    wc.DownloadFile(new Uri(link), Path.GetDirectoryName(path) + "\\" + filename);

                    OSHanlderThread.ReportProgress(80);


                    //extract the zipfile
                    // The archive is written next to the video under the server's file name,
                    // unpacked there, then deleted, so only the extracted subtitles remain; if
                    // extraction fails the archive is still deleted, since ExtractSub returns
                    // false rather than throwing.
                    ExtractSub(Path.GetDirectoryName(path) + "\\" + filename);
                    File.Delete(Path.GetDirectoryName(path) + "\\" + filename);
                }


                OSHanlderThread.ReportProgress(100);

                return true;
            }
            catch (Exception)
            {
                OSHanlderThread.ReportProgress(100);

                return false;
            }

        }



        /// <summary>
        /// Flattens matching entries into the archive's folder, dropping their inner folders. The
        /// extension match is case-sensitive, so "a.srt" is kept but "A.SRT" is not. Directory
        /// entries have an empty Name and are skipped. ExtractToFile does not overwrite, so an
        /// existing "a.srt" makes this return false, while entries extracted before it stay on
        /// disk.
        /// </summary>
        public bool ExtractSub(string filePath)
        {
            try
            {
                string extractPath = Path.GetDirectoryName(filePath);
                using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(filePath))
                {
                    //extract only subtitle file in the zip (if any)
                    foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries.Where(currEntry => Path.GetExtension(currEntry.FullName).Contains("srt"))
                        .Where(currEntry => !String.IsNullOrEmpty(currEntry.Name)))
                    {
                        entry.ExtractToFile(Path.Combine(extractPath, entry.Name));
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }








        #region Additional

        public bool isAddedToContext()
        {
            var cm = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"*\shell\SubChan", true);
            // The entry counts as present when its key can be opened for writing.
            if (cm == null)
                return false;

            cm.Close();
            return true;
        }

        public void AddAppToMenuContext()
        {
            var cm = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"*\shell\SubChan", true);
            // A new entry is written only when none exists, so an existing entry keeps its old
            // icon and command.
            if (cm == null)
            {
                cm = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"*\shell\SubChan");
                cm.SetValue("Icon", System.Windows.Forms.Application.StartupPath + "\\SubChan.exe");
                cm.Close();
                cm = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"*\shell\SubChan\command");
                // The empty value name sets the key's default value, the command the shell runs: the
                // quoted program path, with the clicked file passed as the quoted first argument.
                cm.SetValue("", "\"" + System.Windows.Forms.Application.StartupPath + "\\SubChan.exe\"" + " \"%1\"");
            }
            // Closes either the existing key that was opened or the newly created command key.
            cm.Close();
        }


        public void RemoveAppFromMenuContext()
        {
            var cm = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"*\shell", true);
            
            // Removes the entry together with its command subkey. DeleteSubKeyTree throws when no
            // entry exists, so isAddedToContext can be checked first.
            cm.DeleteSubKeyTree("SubChan");
            cm.Close();
        }

        //relaunch as Admin
        public void SelfElevate(bool isRunAsAdmin)
        {
            // Does nothing when already elevated. If the elevation prompt is refused,
            // Process.Start throws, and the current instance keeps running. Otherwise the current
            // WPF application shuts down, leaving only the elevated copy.
            if (isRunAsAdmin == false)
            {
                var exeName = System.Windows.Forms.Application.ExecutablePath;

                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.UseShellExecute = true;
                startInfo.WorkingDirectory = Environment.CurrentDirectory;
                startInfo.FileName = exeName;
                startInfo.Verb = "runas";
                try
                {
                    System.Diagnostics.Process.Start(startInfo);
                }
                catch
                {
                    return;
                }
                System.Windows.Application.Current.Shutdown();
            }
        }


        public void SearchOnIMDB(string title)
        {
            var titleSearchResult = OpenSubtitles.SearchMoviesOnIMDB(title);
            if (titleSearchResult is MethodResponseMovieSearch)
            {
                // Prints each title followed by its details, making one extra request per result.
                foreach (MovieSearchResult result in ((MethodResponseMovieSearch)titleSearchResult).Results)
                {
                    Console.WriteLine(result.Title);
                    GetIMDBMovieDetails(result.ID);
                }
            }
        }


        private void GetIMDBMovieDetails(string id)
        {
            var movieDetails = OpenSubtitles.GetIMDBMovieDetails(id);
            // Any other response type, such as an error response, is silently ignored.
            if (movieDetails is MethodResponseMovieDetails)
            {
                Console.WriteLine(movieDetails.Name);
            }
        }
        #endregion
    }


}
