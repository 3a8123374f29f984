/*
 * Loads an HTTP request description from a JSON template stored in the project resources and maps
 * it onto a simple model. The model holds a URI, a method and lists of header and body key/value
 * pairs. The template is looked up by the file-name stem of the path given to the constructor.
 * Only the first item's request is read, and any failure makes GetRequest return null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SubChan
{
    /// <summary>
    /// Body stays empty unless the template's body mode is urlencoded.
    /// </summary>
    public class RequestModel
    {
        public string Uri { get; set; }
        public string Method { get; set; }
        public List<Body> Body { get; set; }
        public List<Header> Headers { get; set; }
    }
    public class Header
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
    public class Body
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ProcessJSON
    {
        /// <summary>
        /// Only the name without directory or extension is used, as the resource key.
        /// </summary>
        private string _jsonPath;
        
        public ProcessJSON(string jsonPath)
        {
            _jsonPath = jsonPath;
        }

        public RequestModel GetRequest()
        {
            try
            {
                // A missing resource or a template without the expected fields fails somewhere in
                // this block and ends in the catch below.
                dynamic template = JsonConvert.DeserializeObject(Properties.Resources.ResourceManager.GetString(Path.GetFileNameWithoutExtension(_jsonPath)));

                RequestModel rm = new RequestModel();
                // Only item[0] is read, so any further items in the template are ignored.
                rm.Uri = template.item[0].request.url.raw;
                rm.Method = template.item[0].request.method;
                // Both lists are created up front so that callers get empty lists, not null, when
                // the template has no entries.
                rm.Headers = new List<Header>();
                rm.Body = new List<Body>();

                foreach (var x in template.item[0].request.header)
                {
                    Header head = new Header();
                    head.Key = x.key;
                    head.Value = x.value;
                    rm.Headers.Add(head);
                }

                // Any other body mode leaves Body empty rather than failing.
                if(template.item[0].request.body.mode == "urlencoded")
                {
                    foreach (var x in template.item[0].request.body.urlencoded)
                    {
                        Body b = new Body();
                        b.Key = x.key;
                        b.Value = x.value;
                        rm.Body.Add(b);
                    }
                }                
                
                return rm;
            }
            catch (Exception)
            {
                // Every exception collapses to null, so callers cannot tell a missing resource
                // from a malformed template.
                return null;
            }
        }
    }
}
