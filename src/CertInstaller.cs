/*
 * Checks that six intermediate CA certificates embedded as resources are in the local machine's
 * intermediate CA store and adds any that are missing. Each check goes through IsCertInstalled and
 * writes to one shared log, which is shown only after a Yes/No prompt when at least one
 * certificate was not already present.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace VelriDor
{
    class CertInstaller
    {
        /// <summary>
        /// Returns true only when exactly one certificate with this thumbprint is already present.
        /// Otherwise it adds the certificate and returns false, so false means either just added or
        /// failed. The store is opened read-write so the same handle can do the add.
        /// </summary>
        private static bool IsCertInstalled(X509Certificate2 cert, StringBuilder log)
        {
            X509Store store = null;

            try
            {
                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);

                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

                var certs = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false); 

                if (certs != null && certs.Count == 1)
                {
                    return true;
                }

                store.Add(cert);

                var summary = string.Format("- added {0}", cert.GetNameInfo(X509NameType.SimpleName, false));
                log.AppendLine(summary);

                return false;
            }
            catch (Exception ex)
            {
                // Any failure, such as opening the store without rights or a rejected add, is
                // logged by its message and counts as not installed.
                var summary = string.Format("- {0}", ex.Message);
                log.AppendLine(summary);

                return false;
            }
            finally
            {
                if (store != null) store.Close();
            }
        }

        public static bool FixIntermediateCertsIfNotInstalled()
        {
            var log = new StringBuilder();

            log.AppendLine("Store Name and Location:\r\n- Intermediate CA Store (Local Machine)");
            log.AppendLine(string.Empty);
            log.AppendLine("Actions performed:");

            X509Certificate2 cert = new X509Certificate2(Properties.Resources.COMODOExtendedValidationSecureServerCA);
            // All six checks run before any result is tested, so every missing certificate is
            // handled in one pass.
            bool isCertInstalled1 = IsCertInstalled(cert, log);

            cert = new X509Certificate2(Properties.Resources.EssentialSSLCA_2);
            bool isCertInstalled2 = IsCertInstalled(cert, log);

            cert = new X509Certificate2(Properties.Resources.SSLcomAddTrustSSLCA);
            bool isCertInstalled3 = IsCertInstalled(cert, log);

            cert = new X509Certificate2(Properties.Resources.SSLcomFreeSSLCA);
            bool isCertInstalled4 = IsCertInstalled(cert, log);

            cert = new X509Certificate2(Properties.Resources.SSLcomHighAssuranceCA);
            bool isCertInstalled5 = IsCertInstalled(cert, log);

            cert = new X509Certificate2(Properties.Resources.SSLcomPremiumEVCA);
            bool isCertInstalled6 = IsCertInstalled(cert, log);

            // A single added or failed certificate leads to the prompt and a false result.
            if (isCertInstalled1 && isCertInstalled2 && isCertInstalled3 && isCertInstalled4 && isCertInstalled5 && isCertInstalled6)
            {
                return true;
            }

            string msg = "Updated the Root Folder with the latest root certificates.\r\nWould you like to display the log?";

            if (Utils.Confirm(msg) == DialogResult.Yes)
            {
                msg = log.ToString();
                Utils.Inform(msg);
            }

            return false;
        }
    }
}
