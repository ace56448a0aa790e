/*
 * Checks the main form's certificate-store actions: import, export and friendly-name editing.
 * Import feeds a file through the form and then looks in the CurrentUser store that the
 * certificate's type should select. Export and rename act on whichever list item is selected.
 * Every certificate a test puts into a store is removed in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

namespace VelriDor.Tests
{
    public class WizardTests
    {
        [Fact]
        public void ImportPutsEachCertificateIntoTheStoreItsTypePicks()
        {
            var caKey = Certs.NewKey();
            var key = Certs.NewKey();
            // One CA key yields three certificates: the intermediate differs from the leaf only by
            // the trailing true argument, and the root is signed by its own key with no issuer
            // name.
            var cases = new[]
            {
                Tuple.Create(Certs.Issue("Import Leaf", key.Public, caKey.Private, "Import CA"), StoreName.My),
                Tuple.Create(Certs.Issue("Import Intermediate", key.Public, caKey.Private, "Import CA", true), StoreName.CertificateAuthority),
                Tuple.Create(Certs.Issue("Import CA", caKey.Public, caKey.Private, null, true), StoreName.Root),
            };
            // One temporary path is overwritten for each case, so each import reads only the
            // certificate written just before it.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cer");
            try
            {
                using (var form = new MainForm())
                {
                    UI.Show(form);
                    foreach (var c in cases)
                    {
                        File.WriteAllBytes(file, c.Item1.RawData);
                        Assert.Empty(UI.Run(() => UI.Click(form, "tsImport_Click"), file: file));
                        Assert.True(Certs.Contains(c.Item2, StoreLocation.CurrentUser, c.Item1.Thumbprint), c.Item1.Subject);
                    }

                    // Text that is not a certificate must produce exactly one message.
                    File.WriteAllText(file, "not a certificate");
                    Assert.Single(UI.Run(() => UI.Click(form, "tsImport_Click"), file: file));
                }
            }
            finally
            {
                // Removal runs for all three cases, even when an earlier case failed before
                // importing the later ones.
                foreach (var c in cases)
                    Certs.Remove(c.Item2, StoreLocation.CurrentUser, c.Item1.Thumbprint);
            }
        }

        [Fact]
        public void ExportAndFriendlyNameWorkOnTheSelectedCertificate()
        {
            var cert = Certs.Stored("Export Test", StoreName.My, StoreLocation.CurrentUser);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cer");
            try
            {
                using (var form = new MainForm())
                {
                    UI.Show(form);
                    // First() throws unless the stored certificate is listed, and the selection
                    // chooses which one Export and Friendly Name act on.
                    UI.Get<ListView>(form, "lvCert").Items.Cast<ListViewItem>().First(i => i.Text == "Export Test").Selected = true;
                    UI.Run(() => UI.Click(form, "tsExport_Click"), file: file);
                    Assert.Equal(cert.RawData, File.ReadAllBytes(file));

                    var result = DialogResult.None;
                    var refusal = new System.Collections.Generic.List<string>();
                    // The callback renames through the dialog and records both any message from OK
                    // and the dialog's resulting DialogResult.
                    var seen = UI.Run(() => UI.Click(form, "tsFriendlyName_Click"), onForm: f =>
                    {
                        UI.Get<TextBox>(f, "txName").Text = "Renamed";
                        refusal = UI.Run(() => UI.Click(f, "btnOK_Click"));
                        result = f.DialogResult;
                    });
                    Assert.Equal(new[] { "VelriDor Manager - Edit Friendly Name" }, seen);
                    if (Type.GetType("Mono.Runtime") != null)
                    {
                        // Mono refuses FriendlyName on Unix: the refusal is shown and the dialog stays
                        Assert.Single(refusal);
                        Assert.Equal(DialogResult.None, result);
                    }
                    else
                        Assert.Contains(UI.Get<ListView>(form, "lvCert").Items.Cast<ListViewItem>(), i => i.SubItems[4].Text == "Renamed");
                }
            }
            finally
            {
                // Removes the stored test certificate by thumbprint whether or not the assertions
                // passed.
                Certs.Remove(StoreName.My, StoreLocation.CurrentUser, cert.Thumbprint);
            }
        }
    }
}
