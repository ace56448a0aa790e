/*
 * Drives three server-facing forms against a local TLS server and checks what each shows, saves or
 * sends. Each test fills in the form's text boxes, clicks buttons through the UI helpers, and
 * compares the tree nodes, files and message texts that result. The list UI.Run returns is
 * compared with message and dialog-title text, so an empty list means the click passed with no
 * such text. The tests that change WebRequest.DefaultWebProxy, a static shared by the whole
 * process, put the previous value back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace VelriDor.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Flattens one level of a tree into its node labels, in display order, so that a whole
        /// level can be compared with an expected array in one Assert.Equal.
        /// </summary>
        static string[] Texts(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        [Fact]
        public void ServerCertificatesListsAndSavesWhatTheServerPresents()
        {
            using (var server = new TlsServer())
            using (var form = new ServerForm())
            {
                var tree = UI.Get<TreeView>(form, "tvCerts");
                UI.Get<TextBox>(form, "txURL").Text = server.Address;
                Assert.Empty(UI.Run(() => UI.Click(form, "btnGetCerts_Click")));
                Assert.Equal(new[] { "localhost" }, Texts(tree.Nodes));
                Assert.Contains("Thumbprint: " + server.Certificate.Thumbprint, Texts(tree.Nodes[0].Nodes));
                // A second fetch must still leave exactly one "localhost" root, so the tree is
                // expected to be rebuilt on each click rather than added to.
                Assert.Empty(UI.Run(() => UI.Click(form, "btnGetCerts_Click")));
                Assert.Equal(new[] { "localhost" }, Texts(tree.Nodes));

                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cer");
                // The first child of the certificate node is selected before saving, and the saved
                // bytes must equal the server certificate's DER data.
                tree.SelectedNode = tree.Nodes[0].Nodes[0];
                UI.Run(() => UI.Click(form, "btnSave_Click"), file: file);
                Assert.Equal(server.Certificate.RawData, File.ReadAllBytes(file));

                // Port 1 on loopback is expected to refuse the connection, and the form reports
                // that as an invalid address.
                UI.Get<TextBox>(form, "txURL").Text = "127.0.0.1:1";
                Assert.Equal(new[] { "Please make sure that the entered server address is valid!" }, UI.Run(() => UI.Click(form, "btnGetCerts_Click")));
            }
        }

        [Fact]
        public void SslDiagnosticsShowsTheLookupOfTheServer()
        {
            // The previous proxy is kept so that the finally block can restore it even when an
            // assertion throws.
            IWebProxy previous = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = Vendor.Proxy;
            try
            {
                using (var server = new TlsServer())
                using (var form = new DiagnosticsForm())
                {
                    var tree = UI.Get<TreeView>(form, "tvResults");
                    UI.Get<TextBox>(form, "txURL").Text = server.Address;
                    Assert.Empty(UI.Run(() => UI.Click(form, "btnGet_Click")));
                    var root = tree.Nodes.Cast<TreeNode>().Single();
                    Assert.Equal(server.Address + " (IP resolves to 127.0.0.1)", root.Text);
                    // Child order is asserted exactly, so indexes 0 to 4 below address General,
                    // Security, Other, Certificate chain and Status in turn.
                    Assert.Equal(new[] { "General", "Security", "Other", "Certificate chain", "Status" }, Texts(root.Nodes));
                    Assert.Contains("Common Name: localhost", Texts(root.Nodes[0].Nodes));
                    Assert.Contains("SHA1 Thumbprint: " + server.Certificate.Thumbprint, Texts(root.Nodes[1].Nodes));
                    Assert.Contains("Key Size: 1024 bits", Texts(root.Nodes[1].Nodes));
                    Assert.Contains("Certificate name does not match 127.0.0.1", Texts(root.Nodes[2].Nodes));
                    // Only the first label under the single chain entry is compared, which leaves
                    // any further details of that entry free.
                    Assert.Equal(new[] { "Subject: localhost" }, Texts(root.Nodes[3].Nodes.Cast<TreeNode>().Single().Nodes).Take(1));
                    Assert.Equal(new[] { "SSL Certificate is not valid" }, Texts(root.Nodes[4].Nodes));
                    // Worked example: in ".a.b" the dots sit at indexes 0 and 2, so IndexOfAll
                    // must return both positions.
                    Assert.Equal(new[] { 0, 2 }, HTMLParser.IndexOfAll(".a.b", ".").Cast<int>());

                    UI.Get<TextBox>(form, "txURL").Text = "127.0.0.1:1";
                    // Unlike the certificate form, a refused port here raises no message and
                    // yields a single "No SSL Certificate found" node instead.
                    Assert.Empty(UI.Run(() => UI.Click(form, "btnGet_Click")));
                    Assert.Equal(new[] { "No SSL Certificate found" }, Texts(tree.Nodes[0].Nodes));

                    UI.Get<TextBox>(form, "txURL").Text = "nosuchhost.invalid";
                    // An unresolvable host gives the invalid-address message and leaves the
                    // results tree empty, so earlier results are cleared first.
                    Assert.Equal(new[] { "Please make sure that the entered server address is valid!" }, UI.Run(() => UI.Click(form, "btnGet_Click")));
                    Assert.Empty(tree.Nodes);
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = previous;
            }
        }

        [Fact]
        public void SendCsrPostsTheRequestAsTheProductItsNamesPick()
        {
            IWebProxy previous = WebRequest.DefaultWebProxy;
            try
            {
                using (var form = new GenCSRForm())
                {
                    UI.Show(form);
                    UI.Get<TextBox>(form, "txCommonName").Text = "*.example.test";
                    UI.Get<ComboBox>(form, "cbKeySize").SelectedIndex = 0;
                    UI.Get<CheckBox>(form, "ckShowPK").Checked = true;
                    UI.Click(form, "btnGen_Click");
                    var replies = new System.Collections.Generic.List<string>();
                    var result = DialogResult.None;
                    string sent = null;
                    // Runs on the dialog that "Send CSR to CA" opens: it records the request text,
                    // clicks Send, keeps the messages that click produced, and stores the dialog's
                    // result.
                    Action<Form> send = f =>
                    {
                        sent = UI.Get<TextBox>(f, "txCSR").Text;
                        replies = UI.Run(() => UI.Click(f, "btnSend_Click"));
                        result = f.DialogResult;
                    };

                    WebRequest.DefaultWebProxy = Vendor.Proxy;
                    // The list holds the title of the dialog handed to the callback, which shows
                    // that exactly one such dialog was opened.
                    Assert.Equal(new[] { "VelriDor Manager - Send CSR to CA" }, UI.Run(() => UI.Click(form, "btnSendCA_Click"), onForm: send));
                    Assert.Matches(new Regex(@"^Order \d+ for Wildcard SSL received; awaiting payment\.$"), replies.Single());
                    Assert.Equal(DialogResult.OK, result);
                    Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", sent);
                    // The private key must stay out of the sent text even though the option to
                    // show it was checked before generating.
                    Assert.DoesNotContain("PRIVATE KEY", sent);

                    // The proxy now points at loopback port 1, so the request is expected to fail.
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
                    UI.Run(() => UI.Click(form, "btnSendCA_Click"), onForm: send);
                    // The callback replaces replies on each run, so Single() checks only this
                    // second, failed send; the dialog must then stay open with DialogResult.None.
                    Assert.EndsWith("!\r\nPlease try again in a few minutes.", replies.Single());
                    Assert.Equal(DialogResult.None, result);
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = previous;
            }
        }
    }
}
