/*
 * Searches a subtitle site by appending the title to a base address from a JSON template, and
 * scrapes up to five single-disc results into a map from subtitle name to download link.
 * DownloadSub fetches one of those links with GET and saves the file under the name in its
 * Content-Disposition header, beside the given path. It then extracts and deletes that file,
 * reporting progress to the worker given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using System.IO.Compression;
using System.IO;
using RestSharp;
using System.ComponentModel;

namespace SubChan
{
    public class SubsmaxScraper
    {
        BackgroundWorker SubsmaxThread;

        public SubsmaxScraper(BackgroundWorker SubsmaxThread)
        {
            this.SubsmaxThread = SubsmaxThread;
        }
        public SubsmaxScraper()
        {

        }

        public Dictionary<string,string> SearchSubs(string title)
        {
            ProcessJSON processJson = new ProcessJSON(AppDomain.CurrentDomain.BaseDirectory+@"JsonFiles\SubsmaxSearchRequest.json");

            RequestModel requestArgs = processJson.GetRequest();

            // Spaces become dots and the title is escaped before '-english' is appended, so 'The
            // Office' requests the base followed by 'The.Office-english'.
            if (title.Contains(" "))
            {
                title = title.Replace(" ", ".");
            }

            string Language = "english";

            var web = new HtmlWeb();

            var doc = web.Load(requestArgs.Uri+Uri.EscapeDataString(title)+"-"+Language);

            Dictionary<string, string> subs = new Dictionary<string, string>();

            try
            {
                foreach (HtmlNode result in doc.DocumentNode.SelectNodes("//div[contains(@class,'subs-result')]"))
                {
                    // An id without a hyphen throws here, outside the per-item catch, so the whole
                    // search returns an empty map.
                    string id = result.Id.Split('-')[1];

                    // The count is checked before adding, so at most five entries come back.
                    if (subs.Count == 5)
                    {
                        break;
                    }

                    // The child node at index 3 holds the disc count, and whitespace is stripped
                    // so that only a count of exactly 1 passes.
                    if(result.ChildNodes[3].InnerText.Replace("\n", "").Replace("\t","").Replace("\r","").Replace(" ","")=="1") // Check Single CD Subs
                     {
                        try
                        {

                        // The name row is four siblings on, since HtmlAgilityPack counts the
                        // whitespace text between elements as siblings. Its children after the
                        // first are joined into the name.
                        HtmlNode nameRow = result.NextSibling.NextSibling.NextSibling.NextSibling.ChildNodes[1];

                        string subName = "";
                        foreach (HtmlNode childNode in nameRow.ChildNodes.Skip(1)) 
                        {
                            subName += childNode.InnerText;
                        }

                        string downloadLink = result.ChildNodes[5].ChildNodes[1].Attributes["href"].Value;

                        // A duplicate name or a missing node throws here, and only that one item
                        // is skipped.
                        subs.Add(subName, downloadLink);
                        }
                        catch(Exception ex)
                        {
                            //null item 
                        }
                    }

                }
            }
            catch(Exception ex)
            {
                return new Dictionary<string,string>();
            }

            return subs;
        }


        /// <summary>
        /// A null worker, or an error while writing or extracting, is not caught here and reaches
        /// the caller.
        /// </summary>
        public bool DownloadSub(string uri,string path)
        {
            SubsmaxThread.ReportProgress(20);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);

            var response = client.Get(request);


            SubsmaxThread.ReportProgress(60);
            //trick to get content disposition name
            var contentDisposition = response.Headers.Where(i => i.Name == "Content-Disposition").Select(i => i.Value).SingleOrDefault();
            // For "attachment; filename=\"abc.zip\"; size=1" the second part, cut at ';' and
            // unquoted, is "abc.zip". GetFileName then drops any directory part.
            var splittedArray = (contentDisposition == null ? "" : contentDisposition.ToString()).Split(new string[] { "filename=" }, StringSplitOptions.None);

            string fileName = splittedArray.Length > 1 ? Path.GetFileName(splittedArray[1].Split(';')[0].Trim(' ', '"')) : "";

            // When there is no file name, the response body, if any, goes to err.html in the
            // working directory and the call reports failure.
            if (string.IsNullOrEmpty(fileName))
            {
                if (response.RawBytes != null)
                    System.IO.File.WriteAllBytes("err.html", response.RawBytes);
                SubsmaxThread.ReportProgress(100);
                return false;
            }
            // The file keeps the server's name and goes into the directory of path, not to path
            // itself.
            string filePath = Path.GetDirectoryName(path) + "\\" + fileName;

            SubsmaxThread.ReportProgress(80);

            System.IO.File.WriteAllBytes(filePath, response.RawBytes);

            SubsmaxThread.ReportProgress(90);
            OSHanlder handler = new OSHanlder();

            handler.ExtractSub(filePath);
            File.Delete(filePath);
            SubsmaxThread.ReportProgress(100);

            return true;

        }


    }

}
