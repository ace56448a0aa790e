/*
 * Shared helpers: message boxes captioned with the application name, reading one attribute from a
 * certificate subject string, an e-mail syntax check and a Windows Server test through a shell
 * function imported by ordinal.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace VelriDor
{
    class Utils
    {
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        public const string appName = "VelriDor Manager";
        public const string appPage = "http://www.vendor.example/manager";
        public const string postUrl = "http://www.vendor.example/place_order";

        /// <summary>
        /// All four dialog helpers differ only in buttons and icon, and Confirm is the only one
        /// that returns the user's choice.
        /// </summary>
        public static DialogResult Confirm(string text)
        {
            return MessageBox.Show(text, appName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        public static void Inform(string text)
        {
            MessageBox.Show(text, appName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Warn(string text) 
        {
            MessageBox.Show(text, appName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void Error(string text) 
        {
            MessageBox.Show(text, appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static string GetCertProperty(string subject, string prop)
        {
            try
            {
                if ((string.IsNullOrEmpty(subject.Trim())) || (string.IsNullOrEmpty(prop.Trim())))
                {
                    return string.Empty;
                }

                prop = prop + "=";

                // Only a whole key matches: ", " is put in front of both, so "C" does not match
                // inside "DC=x", and the index found is that of "prop=" in the subject itself.
                int startIdx = (", " + subject).IndexOf(", " + prop);

                if (startIdx == -1)
                {
                    return string.Empty;
                }

                // For O in `CN=a, O="B, C", C=US`, startIdx lands on the opening quote. The plain
                // end marker would cut at the comma inside the quotes, so the quoted branch moves
                // it past the closing quote and the result is `"B, C"`, quotes included.
                startIdx += prop.Length;

                int endMarkerIdx = subject.IndexOf(", ", startIdx);

                // if value is enclosed in quotes, find the closing quote
                if (subject[startIdx] == '"')
                {
                    int closingQuoteIdx = subject.IndexOf("\", ", startIdx);
                    endMarkerIdx = closingQuoteIdx == -1 ? -1 : closingQuoteIdx + 1;
                }

                // The last attribute has no following ", ", so its value runs to the end of the
                // subject.
                if (endMarkerIdx == -1)
                {
                    endMarkerIdx = subject.Length;
                }

                return subject.Substring(startIdx, endMarkerIdx - startIdx).Trim();
            }
            catch
            {
                // A null argument, or a key with nothing after "=" at the very end (making
                // subject[startIdx] out of range), ends here with an empty result.
                return string.Empty;
            }
        }

        public static bool IsValidEmail(string address)
        {
            try
            {
                // The MailAddress constructor throws on null, empty or malformed input, which
                // gives false.
                new System.Net.Mail.MailAddress(address);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Indicates whether the current operating system is Windows Server™.
        /// </summary>
        public static bool IsWindowsServer
        {
            get
            {
                try
                {
                    return IsOS(29); // OS_ANYSERVER
                }
                catch
                {
                    // A failed native call, such as a missing entry point, reports not a server.
                    return false;
                }
            }
        }
    }
}
