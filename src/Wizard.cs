using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace VelriDor
{
    class Wizard
    {
        /// <summary>
        /// Imports a certificate into the Current User store that its type picks, as the Windows
        /// import wizard does: self-signed to Root, other CAs to Certificate Authority, anything
        /// else to Personal. An empty file name asks for the file first.
        /// </summary>
        public static bool InvokeImportWizard(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                using (OpenFileDialog dlgOpen = new OpenFileDialog())
                {
                    dlgOpen.Filter = "X.509 Certificate (*.cer, *.crt)|*.cer;*.crt";
                    dlgOpen.Title = "Import Certificate";
                    if (dlgOpen.ShowDialog() != DialogResult.OK)
                    {
                        return false;
                    }
                    fileName = dlgOpen.FileName;
                }
            }

            X509Store store = null;
            try
            {
                X509Certificate2 cert = new X509Certificate2(fileName);

                StoreName name = StoreName.My;
                X509BasicConstraintsExtension constraints = cert.Extensions["2.5.29.19"] as X509BasicConstraintsExtension;
                if (cert.Subject == cert.Issuer)
                {
                    name = StoreName.Root;
                }
                else if (constraints != null && constraints.CertificateAuthority)
                {
                    name = StoreName.CertificateAuthority;
                }

                store = new X509Store(name, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                return true;
            }
            catch (Exception ex)
            {
                Utils.Error(ex.Message);
                return false;
            }
            finally
            {
                if (store != null) store.Close();
            }
        }

        public static void InvokeExportWizard(X509Certificate2 cert)
        {
            using (SaveFileDialog dlgSave = new SaveFileDialog())
            {
                dlgSave.DefaultExt = "cer";
                dlgSave.Filter = "X.509 Certificate (*.cer)|*.cer";
                dlgSave.Title = "Certificate export location";
                if (dlgSave.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        File.WriteAllBytes(dlgSave.FileName, cert.Export(X509ContentType.Cert));
                    }
                    catch (Exception ex)
                    {
                        Utils.Error(ex.Message);
                    }
                }
            }
        }
    }
}
