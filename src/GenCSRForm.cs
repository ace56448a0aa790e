using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Globalization;
using System.IO;

namespace VelriDor
{
    public partial class GenCSRForm : Form
    {
        /// <summary>
        /// Holds the result of the last successful generation. SaveData exports from it, so it must
        /// stay in step with what txCSR shows.
        /// </summary>
        OutputCSR _csr;
        X509Certificate2 _source;

        public GenCSRForm()
        {
            InitializeComponent();
        }

        // this constructor is used for creating a CSR from an existing certificate
        public GenCSRForm(X509Certificate2 source)
        {
            InitializeComponent();

            // A null source leaves _source unset, so the Shown handler opens an empty form instead
            // of prefilling from a certificate.
            if (source != null)
            {
                _source = source;
            }
        }

        /// <summary>
        /// Generation runs on the UI thread. DoEvents lets the wait label and the disabled state
        /// paint before the blocking work starts; without it the window would simply freeze with no
        /// feedback. Clearing txCSR also fires its TextChanged handler, which disables the output
        /// buttons while the job runs.
        /// </summary>
        private void Wait(bool wait)
        {
            // show a wait label and disable the form during CSR job
            lblWait.Visible = TopMost = wait;
            Enabled = !wait;

            if (wait)
            {
                txCSR.Clear();
            }

            BringToFront();
            Application.DoEvents();
            // change cursor shape to wait symbol
            Cursor.Current = wait ? Cursors.WaitCursor : Cursors.Default;
        }

        private void GenCSRForm_Shown(object sender, EventArgs e)
        {
            Text = string.Format("{0} - Generate CSR", Utils.appName);

            lblSubject.Text = string.Format("{0}\r\n\r\n{1}", "Subject Alternative Names", "(comma-separated or one per line)");

            // call UpdateHint method in order to display the first hint during startup
            UpdateHint(txCommonName, null);

            // wait disabled
            Wait(false);

            // set common key size default to 2048 bits
            cbKeySize.SelectedIndex = 1;
            // Replaces the designer's placeholder text, so the Send, Clipboard and Export buttons
            // start out disabled.
            txCSR.Clear();

            // fill in the Country combo box with the legal codes
            cbCountry.DataSource = Country.Countries;

            // try to identify the current region
            try
            {
                // retrieve the local region to populate the country details
                string code = RegionInfo.CurrentRegion.Name.ToUpper();

                // The loop indexes Items by the count of Country.Countries, which relies on the
                // DataSource binding making Items mirror that list. If no code matches, the
                // selection stays on whatever binding picked. If reading the region throws, the
                // first country is selected instead.
                for (int i = 0; i < Country.Countries.Count; i++)
                {
                    // if we found the country, populate it
                    if ((cbCountry.Items[i] as Country).Code == code)
                    {
                        cbCountry.SelectedIndex = i;
                        break;
                    }
                }
            }
            catch
            {
                cbCountry.SelectedIndex = 0;
            }

            // check to see whether we are creating a CSR from an existing certificate
            if (_source != null)
            {
                // populate the details with the certificate's properties
                txCommonName.Text = _source.GetNameInfo(X509NameType.SimpleName, false);
                // The SAN list is not taken from the source certificate, so it always starts
                // empty. Setting any of these texts fires ClearCSR.
                txSubject.Text = string.Empty;
                txOrg.Text = Utils.GetCertProperty(_source.Subject, "O");
                txDept.Text = Utils.GetCertProperty(_source.Subject, "OU");
                txEmail.Text = Utils.GetCertProperty(_source.Subject, "E");
                txCity.Text = Utils.GetCertProperty(_source.Subject, "L");
                txState.Text = Utils.GetCertProperty(_source.Subject, "S");
                string code = Utils.GetCertProperty(_source.Subject, "C");

                // try to find the country code in the combo box
                try
                {
                    // Source certificates without a C entry get an empty code, so no item matches
                    // and the region-based choice made above is kept.
                    for (int i = 0; i < Country.Countries.Count; i++)
                    {
                        if ((cbCountry.Items[i] as Country).Code == code)
                        {
                            cbCountry.SelectedIndex = i;
                            break;
                        }
                    }
                }
                catch
                {
                    cbCountry.SelectedIndex = 0;
                }
            }
        }

        private void txCSR_TextChanged(object sender, EventArgs e)
        {
            // control buttons state based on whether the text box contains any data
            btnSendCA.Enabled = btnClipboard.Enabled = btnExport.Enabled = !string.IsNullOrEmpty(txCSR.Text);
        }

        private void txCSR_MouseClick(object sender, MouseEventArgs e)
        {
            // select all content if the mouse was clicked inside the text box
            if (e.Button == MouseButtons.Left)
            {
                txCSR.SelectAll();
            }
        }

        private void btnGen_Click(object sender, EventArgs e)
        {
            // A name made only of spaces is rejected here, because the generator receives trimmed
            // values.
            if (string.IsNullOrEmpty(txCommonName.Text.Trim()))
            {
                Utils.Warn("Please enter a valid Common Name!");
                return;
            }

            // wait enabled
            Wait(true);

            try
            {
                // fill in the input fields for the CSR generation process
                InputCSR input = new InputCSR
                         {
                             CommonName = txCommonName.Text.Trim(),
                             Subject = txSubject.Text.Trim(),
                             Organization = txOrg.Text.Trim(),
                             Department = txDept.Text.Trim(),
                             City = txCity.Text.Trim(),
                             State = txState.Text.Trim(),
                             Email = txEmail.Text.Trim(),
                             Country = cbCountry.SelectedValue.ToString(),
                             KeySize = Convert.ToInt32(cbKeySize.Text),
                         };

                // generate CSR
                _csr = CSR.CreateCSR(input);

                // include the private key in the content only if we ask for it
                string pkey = string.Empty;

                // The key is only appended to the displayed text. _csr still holds it, so Export
                // can write it out even when this box is unchecked.
                if (ckShowPK.Checked)
                {
                    pkey = _csr.PrivateKeyPem;
                }

                // Trim drops the trailing line break left by the format string when pkey is empty.
                txCSR.Text = string.Format("{0}\r\n{1}", _csr.CSRPem, pkey).Trim();
            }
            catch (FileNotFoundException)
            {
                Utils.Warn(string.Format("Your {0} installation seems to be corrupt!\r\nPlease reinstall the application to ensure proper functionality.\r\n\r\nFor details visit:\r\n{1}", Utils.appName, Utils.appPage));
            }
            catch (Exception ex)
            {
                // display reason for failure
                if (ex.Message == "STORE-PK")
                {
                    // The branches compare the whole exception message. These strings must match
                    // exactly what the generator throws, or the user sees the raw code instead.
                    Utils.Warn("Failed to save Private Key to RSA Machine Store!\r\nPlease generate your CSR again.");
                }
                else if (ex.Message == "SETTINGS-KCN")
                {
                    Utils.Warn("Failed to save Key Container Name to settings file!\r\nPlease generate your CSR again.");
                }
                else
                {
                    Utils.Warn(ex.Message);
                }
            }
            finally
            {
                // wait disabled
                Wait(false);
            }
        }

        private void btnSendCA_Click(object sender, EventArgs e)
        {
            // A SAN entry counts only if the trimmed text contains a dot. For example, "mail"
            // gives false and "mail.domain.com" gives true.
            bool isWild = txCommonName.Text.Trim().StartsWith("*");
            bool hasSAN = !string.IsNullOrEmpty(txSubject.Text.Trim()) && txSubject.Text.Trim().Contains(".");

            // create new form for send CSR
            using (SendCSRForm sc = new SendCSRForm(_csr.CSRPem, isWild, hasSAN))
            {
                sc.ShowDialog();
            }
        }

        private void btnValidate_Click(object sender, EventArgs e)
        {
            // open dialog
            dlgOpen.FileName = string.Empty;

            if (dlgOpen.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    string csrContent = File.ReadAllText(dlgOpen.FileName);

                    // check whether the selected file contains CSR data; normal / new headers
                    bool isNormalCSR = csrContent.Contains("BEGIN CERTIFICATE REQUEST") && csrContent.Contains("END CERTIFICATE REQUEST");
                    // This needs its own check because "BEGIN CERTIFICATE REQUEST" is not a
                    // substring of "BEGIN NEW CERTIFICATE REQUEST".
                    bool isNewCSR = csrContent.Contains("BEGIN NEW CERTIFICATE REQUEST") && csrContent.Contains("END NEW CERTIFICATE REQUEST");

                    if (!isNormalCSR && !isNewCSR)
                    {
                        Utils.Warn("Please select a valid CSR file!");
                        return;
                    }

                    // The header test above is only a quick text filter. The actual check reads
                    // the file again by its path.
                    bool valid = CSR.IsValidCSR(dlgOpen.FileName);

                    if (valid)
                    {
                        Utils.Inform("The selected CSR is valid.");
                    }
                    else
                    {
                        Utils.Warn("Validation failed! The file might have been altered!");
                    }
                }
                catch
                {
                    // Any failure in reading or validating ends up here, including exceptions
                    // thrown by IsValidCSR.
                    Utils.Warn("Failed to open the file for validation!");
                }
            }
        }

        private void btnClipboard_Click(object sender, EventArgs e)
        {
            // copy the output to the clipboard and display a notice
            Clipboard.SetText(txCSR.Text);
            Utils.Inform("Information was copied to clipboard.");
        }

        private void btnFile_Click(object sender, EventArgs e)
        {
            // show the context menu
            cmFile.Show(Cursor.Position);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Both Export menu items share this handler, and the sender decides what is written: the
        /// CSR by default, the key for miPrivateKey. It is only reachable through btnExport, which
        /// is enabled only while txCSR has text.
        /// </summary>
        private void SaveData(object sender, EventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            dlgSave.FileName = string.Empty;

            if (dlgSave.ShowDialog() == DialogResult.OK)
            {
                string content = _csr.CSRPem;

                // the user selected to export the private key
                if (sender == miPrivateKey)
                {
                    content = _csr.PrivateKeyPem;
                }

                // trying to save the file and if something goes wrong, display an error message
                try
                {
                    File.WriteAllText(dlgSave.FileName, content);
                    Utils.Inform(string.Format("File successfully saved as {0}.", Path.GetFileName(dlgSave.FileName)));
                }
                catch
                {
                    Utils.Warn("Make sure you have permission to write to the selected location!");
                }
            }
        }

        /// <summary>
        /// Hints are chosen by the control's Name, so renaming a control silently drops its hint. A
        /// null sender restores the default text.
        /// </summary>
        private void UpdateHint(object sender, EventArgs e)
        {
            // default hint
            if (sender == null)
            {
                lblInfo.Text = "Fill-in the fields and press Generate.";
                return;
            }

            switch (((Control)sender).Name)
            {
                case "txCommonName":
                    lblInfo.Text = "Server FQDN or IP address. For example: mail.domain.com or 192.168.1.100.";
                    break;

                case "txSubject":
                    lblInfo.Text = "Subject Alternative Names. Comma-separated or one per line.";
                    break;

                case "txOrg":
                    lblInfo.Text = "The legal name of your organization or your own full name.";
                    break;

                case "txDept":
                    lblInfo.Text = "Organizational Unit name. For example: Marketing or Web Administration.";
                    break;

                case "txEmail":
                    lblInfo.Text = "E-mail address. For example: support@domain.com.";
                    break;

                case "txCity":
                    lblInfo.Text = "The city where your organization is legally located.";
                    break;

                case "txState":
                    lblInfo.Text = "The state your organization is located in.";
                    break;

                case "cbCountry":
                    lblInfo.Text = "The country your organization is located in.";
                    break;

                case "cbKeySize":
                    lblInfo.Text = "The RSA key size used for the CSR. Default value is 2048 bits.";
                    break;
            }
        }

        /// <summary>
        /// Wired to the details panel's Leave event, so the default hint returns when focus moves
        /// to the output side.
        /// </summary>
        private void ClearHint(object sender, EventArgs e)
        {
            UpdateHint(null, null);
        }

        /// <summary>
        /// Every input field's TextChanged event calls this. Any edit discards the shown output, so
        /// the displayed CSR always matches the current fields and stale output cannot be sent or
        /// copied.
        /// </summary>
        private void ClearCSR(object sender, EventArgs e)
        {
            txCSR.Clear();
        }
    }
}
