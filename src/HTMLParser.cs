/*
 * Helpers to test that a site answers, turn a bare host into a full URL, fetch a lookup page and
 * cut labelled values out of the returned HTML. BuildUrl relies on ValidateUrl for reachability
 * unless it is in diagnostic mode. The field getters return the trimmed text between a label and
 * the next end marker, "<br>" by default.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;

namespace VelriDor
{
    class HTMLParser
    {
        private static bool ValidateUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return false;

                string address = url;

                if (!address.StartsWith("http")) address = "http://" + address;

                var request = WebRequest.Create(address) as HttpWebRequest;

                request.Method = "HEAD";
                request.Timeout = 5000;

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    return (response.StatusCode == HttpStatusCode.OK);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Yields each non-overlapping position of needle in the original string by cutting the
        /// text after every match and keeping the cut length in offset. For "abXabXab" and "ab" it
        /// yields 0, 3 and 6.
        /// </summary>
        public static IEnumerable IndexOfAll(string haystack, string needle)
        {
            int offset = 0;
            int pos;

            // strip off first part so IndexOf works right
            while ((pos = haystack.IndexOf(needle)) != -1)
            {
                haystack = haystack.Substring(pos + needle.Length);
                offset += pos;

                yield return offset;

                offset += needle.Length;
            }
        }

        public static bool BuildUrl(string protocol, string host, out string url, bool isDiag)
        {
            string actualHost = host;

            if (host.Split('.')!=null && host.Split('.').Length==2)
            { 
                actualHost = "www." + actualHost;
            }

            var urlToCheck = string.Format("{0}{1}", protocol, actualHost);

            Uri uri;

            var urlCreated =  Uri.TryCreate(urlToCheck,  UriKind.RelativeOrAbsolute, out uri);

            // don't bother doing a connection check for the certificate diagnostic
            if (isDiag) 
            {
                // In diagnostic mode the unprefixed host is returned. If the URI cannot be built,
                // the code falls through to the network check.
                if (urlCreated) 
                {
                    url = host;
                    return true;
                }
            }

            if (ValidateUrl(urlToCheck))
            {
                if (urlCreated)
                {
                    url = urlToCheck;
                    return true;
                }
            }

            url = string.Empty;
            return false;
        }

        public static string GetUrlContent(string url)
        {
            if (string.IsNullOrEmpty(url)) return string.Empty;

            return new WebClient().DownloadString("http://www.vendor.example/certificate_lookup?url=" + url);
        }

        public static string GetSimpleField(string html, string label, string endMarker)
        {
            // If the label or marker is missing, the result is empty. With label "Issuer:",
            // "Issuer: X <br>" gives "X".
            int labelIdx = html.IndexOf(label); // start of the line
            int endMarkerIdx = html.IndexOf(endMarker, labelIdx + label.Length); 

            if (labelIdx == -1 || endMarkerIdx == -1)
            {
                return string.Empty;
            }

            labelIdx += label.Length;

            return html.Substring(labelIdx, endMarkerIdx - labelIdx).Trim();
        }

        public static string GetField(string html, string label)
        {
            int labelIdx = html.IndexOf(label); // start of the line
            int endMarkerIdx = html.IndexOf("<br>", labelIdx + label.Length);

            if (labelIdx == -1 || endMarkerIdx == -1)
            {
                return string.Empty;
            }

            labelIdx += label.Length;

            return html.Substring(labelIdx, endMarkerIdx - labelIdx).Trim();
        }

        public static string GetField(string html, string label, int startIdx)
        {
            // Starts at startIdx, so a position from GetCertFieldIndex can pick a later copy of a
            // repeated label.
            int labelIdx = html.IndexOf(label, startIdx); // start of the line
            int endMarkerIdx = html.IndexOf("<br>", labelIdx + label.Length);

            if (labelIdx == -1 || endMarkerIdx == -1)
            {
                return string.Empty;
            }

            labelIdx += label.Length;

            return html.Substring(labelIdx, endMarkerIdx - labelIdx).Trim();
        }

        public static int GetCertFieldIndex(string html, string label, int startIdx)
        {
            return html.IndexOf(label, startIdx);
        }

    }
}
