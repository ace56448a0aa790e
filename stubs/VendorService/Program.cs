// Stands in for the vendor's web site (certificate lookup and order service), which can't be had here.
// Start it with: mono stubs/VendorService/bin/Debug/net48/VendorService.exe [port]   (default port 8080)
// then start the program with http_proxy=http://127.0.0.1:<port> so its requests to
// http://www.vendor.example/... come here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace VendorService
{
    public class Program
    {
        private static int orderCount;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Console.WriteLine("VendorService listening on port " + port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/certificate_lookup")
                    Answer(context, 200, "text/html", Lookup(context.Request.QueryString["url"] ?? ""));
                else if (path == "/place_order" && context.Request.HttpMethod == "POST")
                    PlaceOrder(context);
                else
                    Answer(context, 404, "text/plain", "Not found");
            }
            catch (Exception ex)
            {
                try { Answer(context, 500, "text/plain", ex.Message); }
                catch { context.Response.Abort(); }
            }
        }

        private static void Answer(HttpListenerContext context, int status, string type, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static void PlaceOrder(HttpListenerContext context)
        {
            string form;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                form = reader.ReadToEnd();
            var fields = HttpUtility.ParseQueryString(form);
            string csr = fields["csr"], product = fields["product"];
            if (csr == null || !csr.Contains("BEGIN CERTIFICATE REQUEST"))
                Answer(context, 400, "text/plain", "Missing or invalid CSR.");
            else if (string.IsNullOrEmpty(product))
                Answer(context, 400, "text/plain", "Missing product.");
            else
                Answer(context, 200, "text/plain", string.Format("Order {0} for {1} received; awaiting payment.",
                    Interlocked.Increment(ref orderCount), product));
        }

        private static string Lookup(string address)
        {
            // "host" or "host:port"; 443 when no port is given
            var uri = new Uri("https://" + address);
            string host = uri.Host;
            IPAddress ip = null;
            try
            {
                ip = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException)
            {
            }
            if (ip == null)
                return "<html><body><form></form></body></html>";

            X509Certificate2 cert = null;
            var chain = new List<X509Certificate2>();
            SslPolicyErrors errors = SslPolicyErrors.None;
            try
            {
                using (var client = new TcpClient())
                {
                    client.ConnectAsync(ip, uri.Port).Wait(10000); // GetStream throws if not connected
                    client.ReceiveTimeout = client.SendTimeout = 10000;
                    RemoteCertificateValidationCallback callback = (sender, c, ch, e) =>
                    {
                        // Accept anything, but keep the certificate, chain and errors
                        if (c != null)
                            cert = new X509Certificate2(c.GetRawCertData());
                        if (ch != null)
                            chain.AddRange(ch.ChainElements.Cast<X509ChainElement>().Select(el => new X509Certificate2(el.Certificate.RawData)));
                        errors = e;
                        return true;
                    };
                    using (var ssl = new SslStream(client.GetStream(), false, callback))
                        ssl.AuthenticateAsClient(host);
                }
            }
            catch (Exception)
            {
            }
            if (cert == null)
                return string.Format("<html><body><form>Valid Domain Name IP Resolves To {0}<br>Can not find SSL Certificate on {1}.</form></body></html>", ip, host);

            // Mono may hand over an empty chain: build one, or at least list the leaf
            if (chain.Count == 0)
            {
                var built = new X509Chain();
                built.Build(cert);
                chain.AddRange(built.ChainElements.Cast<X509ChainElement>().Select(el => el.Certificate));
            }
            if (chain.Count == 0)
                chain.Add(cert);

            bool expired = cert.NotAfter < DateTime.Now;
            // Mono does not always flag a name mismatch, so check the names too
            bool nameOk = (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0 && NameMatches(cert, host);
            bool trusted = (errors & SslPolicyErrors.RemoteCertificateChainErrors) == 0;

            var html = new StringBuilder("<html><body><form>");
            html.AppendFormat("Valid Domain Name IP Resolves To {0}<br>", ip);
            html.AppendFormat("Common Name : {0}<br>", cert.GetNameInfo(X509NameType.SimpleName, false));
            html.AppendFormat("Subject Alternative Names : {0}<br>", string.Join(", ", DnsNames(cert)));
            html.AppendFormat("Issuer Name : {0}<br>", cert.GetNameInfo(X509NameType.SimpleName, true));
            html.AppendFormat("Serial Number : {0}<br>", cert.SerialNumber);
            html.AppendFormat("SHA1 Thumbprint : {0}<br>", cert.Thumbprint);
            html.AppendFormat("Key Length : {0} bits<br>", cert.PublicKey.Key.KeySize);
            html.AppendFormat("Signature Algorithm : {0}<br>", cert.SignatureAlgorithm.FriendlyName);
            html.Append(expired ? "<br>This certificate has expired.<br>"
                : string.Format("<br>This certificate expires in {0} days.<br>", (cert.NotAfter - DateTime.Now).Days));
            html.AppendFormat(nameOk ? "<br>Correct : certificate name matches {0}<br>"
                : "<br>Incorrect : certificate name does not match {0}<br>", host);
            html.Append(trusted ? "<br>Correct : certificate chain is trusted<br>"
                : "<br>Incorrect : certificate chain is not trusted<br>");
            html.Append("<img src=\"generic-server-cert.gif\">");
            foreach (X509Certificate2 c in chain)
                html.AppendFormat("Subject : {0}<br>Issuer Name : {1}<br>Valid from {2} to {3}<br>",
                    c.GetNameInfo(X509NameType.SimpleName, false), c.GetNameInfo(X509NameType.SimpleName, true),
                    c.NotBefore, c.NotAfter);
            html.Append(!expired && nameOk && trusted ? "<br>SSL Certificate is valid<br>" : "<br>SSL Certificate is not valid<br>");
            html.Append("</form></body></html>");
            return html.ToString();
        }

        // Host against the DNS names (or the common name when there are none); "*." covers one label
        private static bool NameMatches(X509Certificate2 cert, string host)
        {
            List<string> names = DnsNames(cert);
            if (names.Count == 0)
                names.Add(cert.GetNameInfo(X509NameType.SimpleName, false));
            int dot = host.IndexOf('.');
            string parent = dot > 0 ? host.Substring(dot) : null;
            return names.Any(n => string.Equals(n, host, StringComparison.OrdinalIgnoreCase)
                || (n.StartsWith("*.") && string.Equals(n.Substring(1), parent, StringComparison.OrdinalIgnoreCase)));
        }

        // DNS names from the Subject Alternative Name extension (2.5.29.17)
        private static List<string> DnsNames(X509Certificate2 cert)
        {
            X509Extension ext = cert.Extensions["2.5.29.17"];
            if (ext == null)
                return new List<string>();
            return Regex.Matches(ext.Format(false), @"(?:DNS Name=|DNS:)\s*([^,\s]+)").Cast<Match>()
                .Select(m => m.Groups[1].Value).ToList();
        }
    }
}
