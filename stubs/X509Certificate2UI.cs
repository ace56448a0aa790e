// Stand-in for the Windows certificate dialog (System.Security's X509Certificate2UI), which Mono
// does not implement: it shows the certificate's details in a message box. Compiled in place of
// the System.Security reference when the program is built outside Windows.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            MessageBox.Show(certificate.ToString(true), "Certificate", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
