/*
 * Searches one subtitle site by posting a title through a request template loaded from a JSON
 * file, and scrapes the returned HTML into a map from subtitle title to page link. DownloadSub
 * takes one such link and reads two hidden values from that page to build the direct address. It
 * then posts there with headers from a second template, saves the archive beside the given path,
 * extracts it and deletes it. Progress goes to the BackgroundWorker passed to the constructor,
 * which DownloadSub needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using HtmlAgilityPack;
using System.IO.Compression;
using System.IO;
using RestSharp;
using System.ComponentModel;

namespace SubChan
{
    public class ApiCaller
    {
        BackgroundWorker ESubtitlesThread;

        public ApiCaller(BackgroundWorker ESubtitlesThread)
        {
            this.ESubtitlesThread = ESubtitlesThread;
        }
        public ApiCaller()
        {

        }

        /// <summary>
        /// Returns an empty map on a non-200 status, on a page with no matching nodes, or when
        /// titles and links cannot be paired one to one under distinct titles.
        /// </summary>
        public Dictionary<string,string> SearchSubInESubtitles(string title)
        {
              ProcessJSON processJson = new ProcessJSON(AppDomain.CurrentDomain.BaseDirectory+@"JsonFiles\ESSearchRequest.json");
              RequestModel Args =  processJson.GetRequest();
            // The template's body must hold at least two entries, and the second one is the field
            // that takes the title.
            Args.Body[1].Value = title;

            var client = new RestSharp.RestClient(Args.Uri);
            var request = new RestSharp.RestRequest(Method.POST);

            if (Args.Body.Count > 0)
            {
                foreach (var d in Args.Body)
                {
                    request.AddParameter(d.Key, d.Value);
                }
            }
            var response = client.Execute(request);


            if (response.StatusCode == HttpStatusCode.OK)
            {

                var htmlContent = response.Content;
                var htmlDoc = new HtmlDocument();
                htmlDoc.LoadHtml(htmlContent);

                List<string> uris = new List<string>();
                List<string> subText = new List<string>();
                try
                {

                // SelectNodes returns null when nothing matches, so a page without results throws
                // here and the catch below turns that into an empty map.
                foreach (HtmlNode link in htmlDoc.DocumentNode.SelectNodes("//a[@class='subdl']"))
                {
                        uris.Add(link.Attributes["href"].Value);
                    }
                    foreach (HtmlNode link in htmlDoc.DocumentNode.SelectNodes("//div[@class='sub']//h3"))
                    {
                        subText.Add(link.InnerText);
                    }
                }
                 catch(Exception e)
                {
                    return new Dictionary<string,string>();
                }
                Dictionary<string, string> Result = new Dictionary<string,string>();

                // Headings and links are paired by position. With 3 headings and 2 links, uris[2]
                // throws and the whole result is dropped, while links beyond the headings are
                // ignored. A repeated heading also throws from Add.
                if (subText.Count > 0 && uris.Count > 0)
                {
                    for (int i = 0; i <= subText.Count - 1; i++)
                    {
                        try
                        {
                            Result.Add(subText[i], uris[i]);
                        }
                        catch(Exception ex)
                        {
                            return new Dictionary<string, string>();
                        }
                    }
                }


                return Result;
            }
            else
            {
                return new Dictionary<string,string>();
            }
        }
        /// <summary>
        /// Returns the text between the first 'before' and the next 'after'. With quotes as both,
        /// 'attachment; filename="a.zip"' yields a.zip. A line without 'before' throws on index 1.
        /// </summary>
        private string getMiddleString(string before,string after , string line)
        {
            return line.Split(new string[] { before }, StringSplitOptions.None)[1].Split(new string[] { after }, StringSplitOptions.None)[0];

        }
        /// <summary>
        /// Matches case-insensitively, so 'post' gives Post, and any name other than POST or GET
        /// throws.
        /// </summary>
        private System.Net.Http.HttpMethod CreateHttpMethod(string method)
        {
            switch (method.ToUpper())
            {
                case "POST": return System.Net.Http.HttpMethod.Post;
                case "GET": return System.Net.Http.HttpMethod.Get;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The first value becomes the sub parameter and the second the id, so the order in which
        /// DownloadSub fills the list matters.
        /// </summary>
        private string generateDownloadUri(List<string> uriParams)
        {
            return "https://download.english-subtitles.org/dl-user.php?sub=" + uriParams[0] + "&id=" + uriParams[1];
        }

        /// <summary>
        /// Any failure inside the try returns false after reporting 100, so the progress display
        /// still ends. path is a file path, and only its directory is used.
        /// </summary>
        public bool DownloadSub(string uri,string path)
        {
          
            ESubtitlesThread.ReportProgress(5);
            try
                {
                  var pageDoc = new HtmlWeb().Load(uri);
                  var uriParams = new List<string>();

                // get uri params 
                  var firstUriParam = pageDoc.GetElementbyId("link").GetAttributeValue("value", "n/a");
                  // A missing attribute yields 'n/a', which goes into the address as is. A missing
                  // element makes GetElementbyId return null, and the call throws into the catch.
                  var secondUriParam = pageDoc.GetElementbyId("id").GetAttributeValue("value", "n/a");
                  
                // add uri params to list
                
                  uriParams.Add(firstUriParam);
                  uriParams.Add(secondUriParam);
                
                // generating download uri
                  var downloadUri = generateDownloadUri(uriParams);

                ESubtitlesThread.ReportProgress(10);

                ProcessJSON processJson = new ProcessJSON(AppDomain.CurrentDomain.BaseDirectory+ @"JsonFiles\ESDownloadRequest.json");

                RequestModel args = processJson.GetRequest();

                args.Uri = downloadUri;
                 
                  var client = new RestSharp.RestClient(args.Uri);
                  var request = new RestSharp.RestRequest(Method.POST);

                  if (args.Headers.Count > 0)
                  {
                      foreach (var param in args.Headers)
                      {
                          request.AddHeader(param.Key, param.Value);
                      }
                  }

                ESubtitlesThread.ReportProgress(15);
                var response = client.Post(request);


                ESubtitlesThread.ReportProgress(60);
                // get file name from content header
                
                var rawFileName = response.Headers.Where(i => i.Name == "Content-Disposition").Select(i => i.Value).SingleOrDefault().ToString();

                // The quoted name is cut down to its last path segment, so a header naming
                // dir/a.zip saves as a.zip.
                string fileName = System.IO.Path.GetFileName(getMiddleString("\"", "\"", rawFileName));

                  if (string.IsNullOrEmpty(fileName))
                  {
                      // Without a file name, the body is written to err.html in the working
                      // directory and the download counts as failed.
                      System.IO.File.WriteAllBytes("err.html", response.RawBytes);
                    ESubtitlesThread.ReportProgress(100);

                    return false;
                  }
                  string filePath = System.IO.Path.GetDirectoryName(path) + "\\" + fileName;

                    ESubtitlesThread.ReportProgress(80);

                  System.IO.File.WriteAllBytes(filePath, response.RawBytes);

                ESubtitlesThread.ReportProgress(90);

                OSHanlder handler = new OSHanlder();

                       // The archive has to reach ExtractSub before deletion, because deleting
                       // first would leave nothing to extract.
                       handler.ExtractSub(filePath);
                       File.Delete(filePath);
                    
                    ESubtitlesThread.ReportProgress(100);

                  return true;

                }
                    catch(Exception ex)
                {
                    ESubtitlesThread.ReportProgress(100);
                        return false;
                }

        }






    }

}
