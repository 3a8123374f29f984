/*
 * Searches subscene for English subtitle releases of a title, and downloads one while reporting
 * progress through a BackgroundWorker. SearchSubs reads the search URI from
 * JsonFiles\SubsceneSearchRequest.json through ProcessJSON and loads the result page with
 * HtmlAgilityPack. It returns up to five release names, each mapped to an absolute subtitle-page
 * link. DownloadSub takes such a link and follows the page's downloadButton to the file. It saves
 * the attachment in the directory of path, has OSHanlder.ExtractSub unpack it, and then deletes
 * the archive. DownloadSub reports through the worker, so it needs the constructor that takes one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using HtmlAgilityPack;
using RestSharp;


namespace SubChan
{
    public class SubsceneScraper
    {
        System.ComponentModel.BackgroundWorker SubSceneThread;
        public SubsceneScraper(System.ComponentModel.BackgroundWorker SubSceneThread)
        {
            this.SubSceneThread = SubSceneThread;
        }
        public SubsceneScraper()
        {

        }

        public Dictionary<string, string> SearchSubs(string title)
        {
            // Get Search from Json File
            ProcessJSON jsonParser = new ProcessJSON(AppDomain.CurrentDomain.BaseDirectory + @"JsonFiles\SubsceneSearchRequest.json");
            RequestModel subsceneRequest = jsonParser.GetRequest();
            // Spaces become dots, so "The Office" is searched as "The.Office" before being escaped
            // into the URI.
            if (title.Contains(" "))
                title = title.Replace(" ", ".");

            HtmlWeb web = new HtmlWeb();
            HtmlDocument doc = web.Load(subsceneRequest.Uri + Uri.EscapeDataString(title));

            // Scrape Site
            Dictionary<string, string> urlDicts = new Dictionary<string, string>();

            // SelectNodes gives null when nothing matches. The foreach then throws, and the outer
            // catch turns that into an empty dictionary.
            var titleNodes = doc.DocumentNode.SelectNodes("//td[@class='a1']//a");
            try
            {
                foreach (var titleNode in titleNodes)
                {

                    // After five entries nothing more is added, but the loop still visits the
                    // remaining nodes.
                    if (urlDicts.Count != 5)
                    {
                        // Child index 1 holds the language span and index 3 the release name; a
                        // result with fewer children is skipped.
                        if (titleNode.ChildNodes.Count > 1 && titleNode.ChildNodes[1].InnerText.Replace("\n", "").Replace("\t", "").Replace("\r", "") == "English")
                        {
                            try
                            {
                                // Add throws on a release name already present, and so does a
                                // missing href. The inner catch skips such a result, so the first
                                // link for a name is kept.
                                urlDicts.Add(titleNode.ChildNodes[3].InnerText.Replace("\n", "").Replace("\t", "").Replace("\r", ""),
                                    "https://subscene.com" + titleNode.Attributes["href"].Value.Replace("\n", "").Replace("\t", "").Replace("\r", ""));
                            }
                            catch (Exception)
                            {
                                
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return new Dictionary<string, string>();
            }

            return urlDicts;
        }

        public bool DownloadSub(string uri, string path)
        {
            SubSceneThread.ReportProgress(5);
            HtmlAgilityPack.HtmlWeb web = new HtmlWeb();
            HtmlAgilityPack.HtmlDocument doc = web.Load(uri);
            SubSceneThread.ReportProgress(20);
            // The first attribute of the downloadButton element is taken as the relative download
            // path. A page without that id makes GetElementbyId return null, and this line throws
            // to the caller.
            string downloadLink = "https://subscene.com" + doc.GetElementbyId("downloadButton").Attributes[0].Value;

            RestClient client = new RestClient(downloadLink);
            RestRequest request = new RestRequest(Method.GET);
            IRestResponse response = client.Get(request);
            SubSceneThread.ReportProgress(60);
            // Extract File from Request.
            var headers = response.Headers.Where(i => i.Name == "Content-Disposition");

            // SingleOrDefault throws if the response carries more than one Content-Disposition
            // header.
            object disposition = headers.Select(i => i.Value).SingleOrDefault();
            string[] dispositionParts = (disposition == null ? "" : disposition.ToString()).Split(new string[] { "filename=" }, StringSplitOptions.None);
            // Take the header attachment; filename="The.Matrix.zip"; size=5. Splitting at
            // filename= leaves "The.Matrix.zip"; size=5 with its quotes. Cutting at ';' and
            // trimming spaces and quotes gives The.Matrix.zip, and GetFileName drops any directory
            // part.
            string fileName = dispositionParts.Length > 1 ? Path.GetFileName(dispositionParts[1].Split(';')[0].Trim(' ', '"')) : null;
            // No usable file name means the response was not an attachment; the body, if any, is
            // saved to err.html in the working directory and progress still ends at 100.
            if(string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
            {
                if (response.RawBytes != null)
                    File.WriteAllBytes("err.html", response.RawBytes);
                SubSceneThread.ReportProgress(100);
                return false;
            }

            // The archive goes beside the target path, joined with a Windows separator.
            string physicalPath = Path.GetDirectoryName(path) + "\\" + fileName;
            SubSceneThread.ReportProgress(80);
            File.WriteAllBytes(physicalPath, response.RawBytes);
            SubSceneThread.ReportProgress(90);

            OSHanlder osHandler = new OSHanlder();
            // The archive must be extracted before the next line deletes it.
            osHandler.ExtractSub(physicalPath);
            File.Delete(physicalPath);
            SubSceneThread.ReportProgress(100);
            return true;
        }
    }
}
