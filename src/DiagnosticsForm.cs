/*
 * A Windows Forms dialog that takes a server address, fetches a certificate-lookup HTML page for
 * it through HTMLParser, and scrapes fields from that page into a tree view. btnGet_Click drives
 * the whole path. It adds one root node for the lookup, then adds named section nodes under it.
 * The helper methods write into the last section of the last root node, so each section node must
 * be added before its helper calls. Any exception during a lookup clears the tree and shows a
 * warning.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace VelriDor
{
    public class DiagnosticsForm : Form
    {
        private IContainer components;
        private Label lblURL;
        private TextBox txURL;
        private Button btnGetInfo;
        private Button btnClose;
        private SaveFileDialog dlgSave;
        private TreeView tvResults;
        private Button btnOnline;

        public DiagnosticsForm()
        {
            InitializeComponent();
        }

        private void DiagnosticsForm_Shown(object sender, EventArgs e)
        {
            // Setting the title on Shown replaces the "Check Server" text that InitializeComponent
            // assigns.
            Text = string.Format("{0} - SSL Diagnostics", Utils.appName);
            txURL.Focus();
        }

        /// <summary>
        /// Pressing Enter in the address box runs the same lookup as the Get SSL Information
        /// button.
        /// </summary>
        private void txURL_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
                btnGet_Click(sender, e);
        }

        /// <summary>
        /// Reads one field from the whole page and appends it under the last section of the last
        /// root node. If the read throws or finds nothing, no node is added. For an Incorrect field
        /// with no value, the Correct field is read instead, starting 10 characters past the index
        /// where it was found. Serial values are upper-cased. A value starting with "certificate"
        /// in any case gets its first letter capitalised.
        /// </summary>
        private void AddChildNode(string html, string lookupField, string label)
        {
            string strInfo;
            try
            {
                strInfo = HTMLParser.GetField(html, lookupField);
                if ((string.IsNullOrEmpty(strInfo))
                    && (lookupField.Contains("Incorrect")))
                {
                    int idx = HTMLParser.GetCertFieldIndex(html, "<br>Correct :", 0);
                    strInfo = HTMLParser.GetField(html, "<br>Correct :", idx + 10);
                }
            }
            catch
            { strInfo = string.Empty; }
            if (!string.IsNullOrEmpty(strInfo))
            {
                if (label.StartsWith("Serial"))
                    strInfo = strInfo.ToUpper();
                if (strInfo.ToLower().StartsWith("certificate"))
                    strInfo = strInfo[0].ToString().ToUpper() + strInfo.Substring(1);
                string strChildNode = string.Format(label, strInfo);
                tvResults.Nodes[tvResults.Nodes.Count - 1].Nodes[tvResults.Nodes[tvResults.Nodes.Count - 1].Nodes.Count - 1].Nodes.Add(strChildNode);
            }
        }
        /// <summary>
        /// Adds a formatted node to coll and returns it. Returns null when the field is empty or
        /// the parser throws.
        /// </summary>
        private TreeNode AddChildIfExists(string html, string lookupField, string label, int start, TreeNodeCollection coll)
        {
            int idx;
            string strInfo = string.Empty;
            try
            {
                idx = HTMLParser.GetCertFieldIndex(html, lookupField, start);
                strInfo = HTMLParser.GetField(html, lookupField, idx);
            }
            catch
            { strInfo = string.Empty; }
            if (!string.IsNullOrEmpty(strInfo))
            {
                return coll.Add(string.Format(label, strInfo));
            }
            return null;
        }

        /// <summary>
        /// If lookupField is found from start, adds the issuer name as a chain node, with subject
        /// and validity beneath it. All three are searched from the same start offset. Returns the
        /// found index plus the value length: index 120 with a 4-character value gives 124. When
        /// the field is not found, idx is -1 and strInfo is empty, so the result is -1.
        /// </summary>
        private int AddCertChildNode(string html, string lookupField, string label, int start)
        {
            int idx;
            string strInfo = string.Empty;
            try
            {
                idx = HTMLParser.GetCertFieldIndex(html, lookupField, start);
            }
            catch
            { idx = -1; }

            if (idx >= 0)
            {
                try
                {
                    strInfo = HTMLParser.GetField(html, lookupField, idx);
                }
                catch
                { strInfo = string.Empty; }

                // btnGet_Click adds "Certificate chain" as the newest section just before calling
                // this, so chain entries land there.
                TreeNodeCollection sections = tvResults.Nodes[tvResults.Nodes.Count - 1].Nodes;
                TreeNodeCollection chainNodes = sections[sections.Count - 1].Nodes;

                TreeNode parentItem = AddChildIfExists(html, "Issuer Name :", "{0}", start, chainNodes);
                AddChildIfExists(html, "Subject :", "Subject: {0}", start, parentItem.Nodes);
                AddChildIfExists(html, "<br>Valid from", "Valid from {0}", start, parentItem.Nodes);
            }
            return idx + strInfo.Length;
        }

        private void btnGet_Click(object sender, EventArgs e)
        {
            // The tree is cleared and the UI pumped so the empty view and wait cursor show before
            // the blocking fetch.
            tvResults.Nodes.Clear();
            Application.DoEvents();
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                string url;
                bool bVerified = HTMLParser.BuildUrl(string.Empty, txURL.Text.Trim(), out url, true);
                if (bVerified)
                {
                    string html = HTMLParser.GetUrlContent(url);
                    string resolves = HTMLParser.GetField(html, "Valid Domain Name IP Resolves To");
                    tvResults.Nodes.Add(string.Format("{0} (IP resolves to {1})", url, resolves));
                    // The resolved address must start with a digit 1 to 9. Otherwise the throw
                    // sends control to the catch, which also removes the root node just added. An
                    // empty value throws on indexing and ends the same way.
                    if ((resolves[0] < '1') || (resolves[0] > '9'))
                        throw new Exception();
                    // A non-empty match means the page reported no certificate, so only that
                    // message is shown under the root.
                    string strSSLCert = HTMLParser.GetSimpleField(html, "Can not find SSL Certificate", "</form>");
                    if (strSSLCert != string.Empty)
                    {
                        tvResults.Nodes[tvResults.Nodes.Count - 1].Nodes.Add("No SSL Certificate found");
                        return;
                    }

                    tvResults.Nodes[tvResults.Nodes.Count - 1].Nodes.Add("General");
                    this.AddChildNode(html, "Common Name :", "Common Name: {0}");
                    this.AddChildNode(html, "Subject Alternative Names :", "Subject Alternative Names: {0}");
                    this.AddChildNode(html, "Issuer Name :", "Issuer Name: {0}");


                    tvResults.Nodes[tvResults.Nodes.Count - 1].Nodes.Add("Security");
                    this.AddChildNode(html, "Serial Number :", "Serial Number: {0}");
                    this.AddChildNode(html, "SHA1 Thumbprint :", "SHA1 Thumbprint: {0}");
                    this.AddChildNode(html, "Key Length :", "Key Size: {0}");
                    this.AddChildNode(html, "Signature Algorithm :", "Signature Algorithm: {0}");
                    this.AddChildNode(html, "Secure Renegotiation:", "Secure Renegotiation: {0}");

                    tvResults.Nodes[tvResults.Nodes.Count - 1].Nodes.Add("Other");
                    this.AddChildNode(html, "<br>This", "{0}");
                    this.AddChildNode(html, "<br>Correct :", "{0}");
                    this.AddChildNode(html, "<br>Incorrect :", "{0}");


                    tvResults.Nodes[tvResults.Nodes.Count - 1].Nodes.Add("Certificate chain");
                    // Chain parsing works on the text from the server-certificate image marker
                    // onward. Each "Subject :" position in that text seeds one AddCertChildNode
                    // call.
                    string chainHtml = html.Substring(HTMLParser.GetCertFieldIndex(html, "generic-server-cert.gif", 0));
                    var idxs = HTMLParser.IndexOfAll(chainHtml, "Subject :");
                    foreach (int i in idxs)
                        this.AddCertChildNode(chainHtml, "Subject :", "Subject: {0}", i);


                    tvResults.Nodes[tvResults.Nodes.Count - 1].Nodes.Add("Status");
                    this.AddChildNode(html, "<br>SSL Certificate ", "SSL Certificate {0}");
                    Application.DoEvents();
                    Cursor.Current = Cursors.Default;
                }
                else
                    throw new Exception();
            }
            catch (Exception ex)
            {
                tvResults.Nodes.Clear();
                Application.DoEvents();
                Cursor.Current = Cursors.Default;
                // Only this exact connection-failure message gets the retry advice. Every other
                // exception, including the ones thrown above, gets the address warning.
                if (ex.Message == "Unable to connect to the remote server")
                    Utils.Warn(string.Format("{0}!\r\nPlease try again in a few minutes.", ex.Message));
                else
                    Utils.Warn("Please make sure that the entered server address is valid!");
            }
        }

        private void btnOnline_Click(object sender, EventArgs e)
        {
            string url;
            bool bVerified = HTMLParser.BuildUrl(string.Empty, txURL.Text.Trim(), out url, true);
            if (bVerified)
            {
                // The address returned by BuildUrl is appended as the url query value, and the
                // result is opened through Process.Start.
                url = "http://www.certificate-lookup.example/certificate_lookup?url=" + url;
                Process.Start(url);
                return;
            }
            Utils.Warn("Please make sure that the entered server address is valid!");
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Disposes the designer component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and their layout, and wires the KeyUp, Click and Shown handlers used
        /// above.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DiagnosticsForm));
            this.lblURL = new Label();
            this.txURL = new TextBox();
            this.btnGetInfo = new Button();
            this.btnClose = new Button();
            this.dlgSave = new SaveFileDialog();
            this.tvResults = new TreeView();
            this.btnOnline = new Button();
            this.SuspendLayout();
            // 
            // lblURL
            // 
            this.lblURL.AutoSize = true;
            this.lblURL.Location = new Point(12, 9);
            this.lblURL.Name = "lblURL";
            this.lblURL.Size = new Size(82, 13);
            this.lblURL.TabIndex = 0;
            this.lblURL.Text = "Server Address";
            // 
            // txURL
            // 
            this.txURL.Location = new Point(15, 26);
            this.txURL.Name = "txURL";
            this.txURL.Size = new Size(587, 22);
            this.txURL.TabIndex = 1;
            this.txURL.KeyUp += new KeyEventHandler(this.txURL_KeyUp);
            // 
            // btnGetInfo
            // 
            this.btnGetInfo.Location = new Point(15, 235);
            this.btnGetInfo.Name = "btnGetInfo";
            this.btnGetInfo.Size = new Size(125, 23);
            this.btnGetInfo.TabIndex = 3;
            this.btnGetInfo.Text = "Get SSL Information";
            this.btnGetInfo.UseVisualStyleBackColor = true;
            this.btnGetInfo.Click += new EventHandler(this.btnGet_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new Point(527, 235);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(75, 23);
            this.btnClose.TabIndex = 5;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // dlgSave
            // 
            this.dlgSave.DefaultExt = "cer";
            this.dlgSave.Filter = "X.509 Certificate (*.cer)|*.cer";
            this.dlgSave.Title = "Certificate export location";
            // 
            // tvResults
            // 
            this.tvResults.Location = new Point(15, 54);
            this.tvResults.Name = "tvResults";
            this.tvResults.Size = new Size(587, 175);
            this.tvResults.TabIndex = 2;
            // 
            // btnOnline
            // 
            this.btnOnline.Location = new Point(146, 235);
            this.btnOnline.Name = "btnOnline";
            this.btnOnline.Size = new Size(125, 23);
            this.btnOnline.TabIndex = 4;
            this.btnOnline.Text = "View More Online";
            this.btnOnline.UseVisualStyleBackColor = true;
            this.btnOnline.Click += new EventHandler(this.btnOnline_Click);
            // 
            // DiagnosticsForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(614, 272);
            this.Controls.Add(this.btnOnline);
            this.Controls.Add(this.tvResults);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnGetInfo);
            this.Controls.Add(this.txURL);
            this.Controls.Add(this.lblURL);
            this.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DiagnosticsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Check Server";
            this.Shown += new EventHandler(this.DiagnosticsForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
