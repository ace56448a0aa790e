using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

namespace VelriDor.Tests
{
    public class MainFormTests
    {
        static ListViewItem Item(MainForm form, string name)
        {
            return UI.Get<ListView>(form, "lvCert").Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == name);
        }

        [Fact]
        public void OpensOnPersonalAndListsItsCertificates()
        {
            var cert = Certs.Stored("Listed Test", StoreName.My, StoreLocation.CurrentUser);
            try
            {
                using (var form = new MainForm())
                {
                    UI.Show(form);
                    var item = Item(form, "Listed Test");
                    Assert.NotNull(item);
                    Assert.Equal(cert.SerialNumber, item.SubItems[3].Text);
                }
            }
            finally
            {
                Certs.Remove(StoreName.My, StoreLocation.CurrentUser, cert.Thumbprint);
            }
        }

        [Fact]
        public void DeleteRemovesTheSelectedCertificateOnlyWhenConfirmed()
        {
            var cert = Certs.Stored("Delete Test", StoreName.TrustedPeople, StoreLocation.CurrentUser);
            try
            {
                using (var form = new MainForm())
                {
                    UI.Show(form);
                    UI.Get<ComboBox>(form, "cbStoreName").SelectedIndex = 6; // Trusted People
                    UI.Get<ComboBox>(form, "cbStoreLoc").SelectedIndex = 0;
                    Item(form, "Delete Test").Selected = true;
                    Assert.Contains("Delete Test for removal", UI.Run(() => UI.Click(form, "btnDelete_Click"), DialogResult.No).Single());
                    Assert.True(Certs.Contains(StoreName.TrustedPeople, StoreLocation.CurrentUser, cert.Thumbprint));

                    Item(form, "Delete Test").Selected = true;
                    UI.Run(() => UI.Click(form, "btnDelete_Click"), DialogResult.Yes);
                    Assert.False(Certs.Contains(StoreName.TrustedPeople, StoreLocation.CurrentUser, cert.Thumbprint));
                    Assert.Null(Item(form, "Delete Test"));
                    Assert.False(UI.Get<Button>(form, "btnDelete").Enabled);
                }
            }
            finally
            {
                Certs.Remove(StoreName.TrustedPeople, StoreLocation.CurrentUser, cert.Thumbprint);
            }
        }

        [Fact]
        public void UpdateInstallsTheBundledCertificatesOnce()
        {
            var bundled = new[] { Properties.Resources.COMODOExtendedValidationSecureServerCA, Properties.Resources.EssentialSSLCA_2, Properties.Resources.SSLcomAddTrustSSLCA,
                Properties.Resources.SSLcomFreeSSLCA, Properties.Resources.SSLcomHighAssuranceCA, Properties.Resources.SSLcomPremiumEVCA }
                .Select(data => new X509Certificate2(data).Thumbprint).ToList();
            bundled.ForEach(t => Certs.Remove(StoreName.CertificateAuthority, StoreLocation.LocalMachine, t));
            try
            {
                using (var form = new MainForm())
                {
                    var first = UI.Run(() => UI.Click(form, "btnUpdate_Click"), DialogResult.Yes);
                    Assert.StartsWith("Updated the Root Folder", first[0]);
                    Assert.Equal(6, first[1].Split('\n').Count(line => line.StartsWith("- added")));
                    Assert.All(bundled, t => Assert.True(Certs.Contains(StoreName.CertificateAuthority, StoreLocation.LocalMachine, t)));

                    var second = UI.Run(() => UI.Click(form, "btnUpdate_Click"));
                    Assert.Equal(new[] { "This computer has the latest root certificates installed." }, second);
                }
            }
            finally
            {
                bundled.ForEach(t => Certs.Remove(StoreName.CertificateAuthority, StoreLocation.LocalMachine, t));
            }
        }

        [Fact]
        public void DoubleClickDisplaysTheCertificate()
        {
            var cert = Certs.Stored("Display Test", StoreName.My, StoreLocation.CurrentUser);
            try
            {
                using (var form = new MainForm())
                {
                    UI.Show(form);
                    Item(form, "Display Test").Selected = true;
                    Assert.Contains(cert.Thumbprint, UI.Run(() => UI.Click(form, "lvCert_DoubleClick")).Single());
                }
            }
            finally
            {
                Certs.Remove(StoreName.My, StoreLocation.CurrentUser, cert.Thumbprint);
            }
        }

        [Fact]
        public void TheWindowMenuAboutItemOpensTheAboutBox()
        {
            using (var form = new MainForm())
            {
                var about = Message.Create(form.Handle, CustomCtxMenu.WM_SYSCOMMAND, (IntPtr)CustomCtxMenu.SYSMENU_ABOUT_ID, IntPtr.Zero);
                bool closed = false;
                var seen = UI.Run(() => CustomCtxMenu.WndProcContext(about), onForm: f =>
                {
                    Assert.Equal(Utils.appName, UI.Get<Label>(f, "lblName").Text);
                    Assert.Equal(Utils.appPage, UI.Get<LinkLabel>(f, "lnkPage").Text);
                    UI.Click(f, "btnOK_Click");
                    closed = !f.Visible;
                });
                Assert.Equal(new[] { "About VelriDor Manager" }, seen);
                Assert.True(closed);

                var close = Message.Create(form.Handle, CustomCtxMenu.WM_SYSCOMMAND, (IntPtr)0xF060, IntPtr.Zero);
                Assert.Empty(UI.Run(() => CustomCtxMenu.WndProcContext(close)));
            }
        }
    }
}
