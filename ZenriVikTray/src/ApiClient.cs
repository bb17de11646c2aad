/*
 * HTTP client for the local ZenriVik service: JSON both ways with JavaScriptSerializer, so arrays
 * arrive as ArrayList and numbers as int or decimal. A failed request or a non-2xx status throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ZenriVik.Tray
{
    internal sealed class ApiClient
    {
        /// <summary>
        /// Poll runs Get on the UI thread, so reads give up quickly; posts run on worker threads
        /// and may wait for a scan.
        /// </summary>
        private const int GetTimeoutMs = 3000;
        private const int PostTimeoutMs = 120000;

        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public ApiClient(string url)
        {
            BaseUrl = url.TrimEnd('/');
        }

        /// <summary>
        /// The service URL without a trailing slash; callers append "/web..." to it.
        /// </summary>
        public string BaseUrl { get; private set; }

        public Dictionary<string, object> Get(string path)
        {
            return Send("GET", path, null, GetTimeoutMs);
        }

        /// <summary>
        /// Serialises body as JSON; a null body posts an empty one.
        /// </summary>
        public Dictionary<string, object> Post(string path, object body)
        {
            return Send("POST", path, body == null ? string.Empty : json.Serialize(body), PostTimeoutMs);
        }

        /// <summary>
        /// Returns null for an empty answer. GetResponse throws a WebException for any status
        /// outside 2xx.
        /// </summary>
        private Dictionary<string, object> Send(string method, string path, string body, int timeoutMs)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = method;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.Proxy = null;
            request.Accept = "application/json";
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                if (string.IsNullOrWhiteSpace(text)) return null;
                return json.Deserialize<Dictionary<string, object>>(text);
            }
        }
    }
}
