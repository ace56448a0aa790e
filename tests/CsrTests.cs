using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace VelriDor.Tests
{
    public class CsrTests
    {
        static string Temp(string ext)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ext);
        }

        /// <summary>Generates a request in the form as a user would and returns the text shown.</summary>
        static string Generate(GenCSRForm form, string email = "")
        {
            UI.Show(form);
            UI.Get<TextBox>(form, "txCommonName").Text = "www.example.test";
            UI.Get<TextBox>(form, "txSubject").Text = "a.example.test, b.example.test";
            UI.Get<TextBox>(form, "txOrg").Text = "Test Org";
            UI.Get<TextBox>(form, "txEmail").Text = email;
            UI.Get<ComboBox>(form, "cbCountry").SelectedValue = "DE";
            UI.Get<ComboBox>(form, "cbKeySize").SelectedIndex = 0;
            UI.Click(form, "btnGen_Click");
            return UI.Get<TextBox>(form, "txCSR").Text;
        }

        static Pkcs10CertificationRequest Read(string pem)
        {
            return (Pkcs10CertificationRequest)new PemReader(new StringReader(pem)).ReadObject();
        }

        [Fact]
        public void GenerateMakesASignedRequestWithTheSubjectAndAlternativeNames()
        {
            using (var form = new GenCSRForm())
            {
                UI.Get<CheckBox>(form, "ckShowPK").Checked = true;
                string text = Generate(form);
                var request = Read(text);
                Assert.True(request.Verify());
                string subject = request.GetCertificationRequestInfo().Subject.ToString();
                Assert.Contains("CN=www.example.test", subject);
                Assert.Contains("O=Test Org", subject);
                Assert.Contains("C=DE", subject);
                Assert.DoesNotContain("OU=", subject);
                var extensions = X509Extensions.GetInstance(AttributePkcs.GetInstance(request.GetCertificationRequestInfo().Attributes[0]).AttrValues[0]);
                var names = GeneralNames.GetInstance(extensions.GetExtension(X509Extensions.SubjectAlternativeName).GetParsedValue()).GetNames();
                Assert.Equal(new[] { "a.example.test", "b.example.test" }, names.Select(n => n.Name.ToString()));
                Assert.Contains("PRIVATE KEY", text);
            }
        }

        [Fact]
        public void GenerateFromASelectedCertificateTakesItsSubject()
        {
            var cert = Certs.Stored("seed.example.test, O=Seed Org, OU=Web, L=Town, ST=Land, C=FR, DC=example", StoreName.My, StoreLocation.CurrentUser);
            try
            {
                using (var form = new MainForm())
                {
                    UI.Show(form);
                    UI.Get<ListView>(form, "lvCert").Items.Cast<ListViewItem>().First(i => i.Text == "seed.example.test").Selected = true;
                    UI.Run(() => UI.Click(form, "btnGenCsr_Click"), onForm: f =>
                    {
                        Assert.Equal("seed.example.test", UI.Get<TextBox>(f, "txCommonName").Text);
                        Assert.Equal("Seed Org", UI.Get<TextBox>(f, "txOrg").Text);
                        Assert.Equal("Web", UI.Get<TextBox>(f, "txDept").Text);
                        Assert.Equal("Town", UI.Get<TextBox>(f, "txCity").Text);
                        Assert.Equal("Land", UI.Get<TextBox>(f, "txState").Text);
                        Assert.Equal("FR", UI.Get<ComboBox>(f, "cbCountry").SelectedValue);
                    });
                }
            }
            finally
            {
                Certs.Remove(StoreName.My, StoreLocation.CurrentUser, cert.Thumbprint);
            }
        }

        [Fact]
        public void AnInvalidEmailIsRefused()
        {
            using (var form = new GenCSRForm())
            {
                string text = null;
                var messages = UI.Run(() => text = Generate(form, "not an address"));
                Assert.Equal(new[] { "Please enter a valid E-mail address!" }, messages);
                Assert.Equal(string.Empty, text);
            }
        }

        [Fact]
        public void ValidateAcceptsTheRequestAndRefusesAnAlteredCopy()
        {
            using (var form = new GenCSRForm())
            {
                string pem = Generate(form);
                string file = Temp(".txt");
                File.WriteAllText(file, pem);
                Assert.Equal(new[] { "The selected CSR is valid." }, UI.Run(() => UI.Click(form, "btnValidate_Click"), file: file));

                // the same request with one letter of its subject changed
                byte[] der = Read(pem).GetEncoded();
                int at = Encoding.ASCII.GetString(der).IndexOf("Test Org");
                der[at] = (byte)'B';
                File.WriteAllText(file, "-----BEGIN CERTIFICATE REQUEST-----\n" + Convert.ToBase64String(der) + "\n-----END CERTIFICATE REQUEST-----\n");
                Assert.Equal(new[] { "Validation failed! The file might have been altered!" }, UI.Run(() => UI.Click(form, "btnValidate_Click"), file: file));
            }
        }

        [Fact]
        public void ExportWritesTheRequestAndThePrivateKey()
        {
            using (var form = new GenCSRForm())
            {
                string shown = Generate(form);
                string csrFile = Temp(".txt"), keyFile = Temp(".txt");
                UI.Run(() => UI.Click(form, "SaveData", UI.Get<ToolStripMenuItem>(form, "miCSR")), file: csrFile);
                UI.Run(() => UI.Click(form, "SaveData", UI.Get<ToolStripMenuItem>(form, "miPrivateKey")), file: keyFile);
                Assert.Equal(shown, File.ReadAllText(csrFile).Trim());
                Assert.Contains("-----BEGIN RSA PRIVATE KEY-----", File.ReadAllText(keyFile));
            }
        }

        [Fact]
        public void CompleteAddsTheIssuedCertificateToPersonalOnLocalMachine()
        {
            string pem;
            using (var genForm = new GenCSRForm())
                pem = Generate(genForm);
            var ca = Certs.NewKey();
            var issued = Certs.Issue("www.example.test", Read(pem).GetPublicKey(), ca.Private, "Test CA");
            var other = Certs.NewKey();
            var foreign = Certs.Issue("www.example.test", other.Public, ca.Private, "Test CA");
            string issuedFile = Temp(".cer"), foreignFile = Temp(".cer");
            File.WriteAllBytes(issuedFile, issued.RawData);
            File.WriteAllBytes(foreignFile, foreign.RawData);
            try
            {
                using (var form = new MainForm())
                {
                    UI.Show(form);
                    Assert.Equal(new[] { "The selected certificate does not match the pending Certificate Request!" },
                        UI.Run(() => UI.Click(form, "tsCompleteCsr_Click"), file: foreignFile));
                    File.WriteAllText(foreignFile, "not a certificate");
                    Assert.Equal(new[] { "Please select a valid certificate file!" },
                        UI.Run(() => UI.Click(form, "tsCompleteCsr_Click"), file: foreignFile));

                    Assert.Equal(new[] { "The Certificate Request was completed successfully!" },
                        UI.Run(() => UI.Click(form, "tsCompleteCsr_Click"), file: issuedFile));
                    Assert.True(Certs.Contains(StoreName.My, StoreLocation.LocalMachine, issued.Thumbprint));
                    Assert.Equal(1, UI.Get<ComboBox>(form, "cbStoreLoc").SelectedIndex);
                    Assert.Contains(UI.Get<ListView>(form, "lvCert").Items.Cast<ListViewItem>(), i => i.SubItems[3].Text == issued.SerialNumber);
                }
            }
            finally
            {
                Certs.Remove(StoreName.My, StoreLocation.LocalMachine, issued.Thumbprint);
            }
        }
    }
}
