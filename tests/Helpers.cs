using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VelriDor.Tests
{
    /// <summary>Drives the program's forms: private members, and the dialogs a handler opens.</summary>
    static class UI
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object form, string field)
        {
            return (T)form.GetType().GetField(field, All).GetValue(form);
        }

        /// <summary>
        /// Shows a form as the program does, its Shown handler included. The main window opens on
        /// Personal, which a new Mono home lacks, so that store is made first.
        /// </summary>
        public static void Show(Form form)
        {
            Certs.Open(StoreName.My, StoreLocation.CurrentUser).Close();
            form.Show();
            Application.DoEvents();
        }

        public static void Click(object form, string handler, object sender = null)
        {
            form.GetType().GetMethod(handler, All).Invoke(form, new[] { sender, EventArgs.Empty });
        }

        /// <summary>
        /// Runs action and answers every dialog it opens: a message box with reply, a file dialog
        /// with file, any other modal form with onForm (a form that stays open is closed after it).
        /// Forms already open are left alone. Returns the message texts and form titles.
        /// </summary>
        public static List<string> Run(Action action, DialogResult reply = DialogResult.OK, string file = null, Action<Form> onForm = null)
        {
            var seen = new List<string>();
            var handled = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var waiting = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Visible || !handled.Add(f))
                        continue;
                    FieldInfo text = f.GetType().GetField("msgbox_text", All);
                    if (text != null)
                    {
                        seen.Add((string)text.GetValue(f));
                        f.DialogResult = reply;
                    }
                    else if (f.GetType().Name == "DialogForm")
                    {
                        var controls = Flatten(f.Controls).ToList();
                        controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                        controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                    }
                    else if (f.Modal && waiting.Add(f))
                        handled.Remove(f); // answered on the next tick, after its Shown handler
                    else if (f.Modal)
                    {
                        seen.Add(f.Text);
                        if (onForm != null)
                            onForm(f);
                        if (f.Visible)
                            f.Close();
                    }
                    else
                        handled.Remove(f);
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Dispose();
            }
            return seen;
        }

        static IEnumerable<Control> Flatten(Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                yield return c;
                foreach (Control child in Flatten(c.Controls))
                    yield return child;
            }
        }
    }

    /// <summary>Test keys, certificates and stores.</summary>
    static class Certs
    {
        public static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return generator.GenerateKeyPair();
        }

        public static X509Certificate2 Issue(string cn, AsymmetricKeyParameter publicKey, AsymmetricKeyParameter signer, string issuer = null, bool ca = false)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetSubjectDN(new X509Name("CN=" + cn));
            generator.SetIssuerDN(new X509Name("CN=" + (issuer ?? cn)));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(publicKey);
            if (ca)
                generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            return new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signer)).GetEncoded());
        }

        /// <summary>A self-signed certificate with its private key, for a test server.</summary>
        public static X509Certificate2 WithKey(string cn)
        {
            var key = NewKey();
            var store = new Pkcs12StoreBuilder().Build();
            var cert = new X509CertificateParser().ReadCertificate(Issue(cn, key.Public, key.Private).RawData);
            store.SetKeyEntry("key", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(cert) });
            var data = new MemoryStream();
            store.Save(data, "test".ToCharArray(), new SecureRandom());
            return new X509Certificate2(data.ToArray(), "test", X509KeyStorageFlags.Exportable);
        }

        /// <summary>A new self-signed certificate, added to the store.</summary>
        public static X509Certificate2 Stored(string cn, StoreName name, StoreLocation loc)
        {
            var key = NewKey();
            var cert = Issue(cn, key.Public, key.Private);
            var store = Open(name, loc);
            store.Add(cert);
            store.Close();
            return cert;
        }

        public static X509Store Open(StoreName name, StoreLocation loc)
        {
            var store = new X509Store(name, loc);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        public static bool Contains(StoreName name, StoreLocation loc, string thumbprint)
        {
            var store = Open(name, loc);
            try
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count == 1;
            }
            finally
            {
                store.Close();
            }
        }

        public static void Remove(StoreName name, StoreLocation loc, string thumbprint)
        {
            var store = Open(name, loc);
            foreach (var cert in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
                store.Remove(cert);
            store.Close();
        }
    }

    /// <summary>A TLS server on 127.0.0.1 that answers every HTTP request with 200.</summary>
    sealed class TlsServer : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly X509Certificate2 Certificate = Certs.WithKey("localhost");

        public TlsServer()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Address { get { return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; } }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        using (client)
                        using (var ssl = new SslStream(client.GetStream()))
                        {
                            ssl.AuthenticateAsServer(Certificate);
                            // Answers each request on the connection and keeps it open, as a server does.
                            var reader = new StreamReader(ssl);
                            var answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n");
                            string line;
                            while ((line = reader.ReadLine()) != null)
                                if (line.Length == 0)
                                    ssl.Write(answer, 0, answer.Length);
                        }
                    }
                    catch { }
                });
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>The vendor's site stand-in, started once in this process and reached as the proxy.</summary>
    static class Vendor
    {
        static readonly Lazy<int> port = new Lazy<int>(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new Thread(() => VendorService.Program.Main(new[] { free.ToString() })) { IsBackground = true }.Start();
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", free).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return free;
        });

        public static IWebProxy Proxy { get { return new WebProxy("http://127.0.0.1:" + port.Value); } }
    }
}
