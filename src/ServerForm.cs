/*
 * A dialog that fetches and shows the certificate chain an HTTPS server presents. While the
 * address is checked, a process-wide validation callback copies each chain element and accepts the
 * certificate; the previous callback is restored in a finally block. Each collected certificate
 * becomes a tree node tagged with that certificate, with issuer, expiry, serial number and
 * thumbprint as child lines. Save resolves the selection back to its top-level node and passes
 * that node's certificate to the export wizard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace VelriDor
{
    public class ServerForm : Form
    {
        private IContainer components;
        private Label lblURL;
        private TextBox txURL;
        private Button btnGetCerts;
        private Button btnSave;
        private Button btnClose;
        private TreeView tvCerts;

        public ServerForm()
        {
            InitializeComponent();
        }

        private void ServerForm_Shown(object sender, EventArgs e)
        {
            Text = string.Format("{0} - Server Certificates", Utils.appName);
            txURL.Focus();
        }

        private void txURL_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter in the address box runs the same fetch as the button.
            if (e.KeyCode == Keys.Return)
                btnGetCerts_Click(sender, e);
        }

        private void btnGetCerts_Click(object sender, EventArgs e)
        {
            tvCerts.Nodes.Clear();
            // DoEvents lets the cleared tree repaint before the blocking request starts.
            Application.DoEvents();
            Cursor.Current = Cursors.WaitCursor;

            // While the address is checked, the callback keeps the chain that the server presents
            // and accepts it, so an untrusted or expired certificate can still be shown.
            List<X509Certificate2> chain = new List<X509Certificate2>();
            RemoteCertificateValidationCallback previous = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = delegate(object s, X509Certificate cert, X509Chain ch, SslPolicyErrors errors)
            {
                // The list is cleared on each call, so only the chain from the latest handshake is
                // kept.
                chain.Clear();
                foreach (X509ChainElement element in ch.ChainElements)
                    chain.Add(new X509Certificate2(element.Certificate));
                // Falls back to the server certificate alone when the built chain has no elements.
                if (chain.Count == 0)
                    chain.Add(new X509Certificate2(cert));
                return true;
            };
            string url;
            bool bVerified;
            try
            {
                bVerified = HTMLParser.BuildUrl("https://", txURL.Text.Trim(), out url, false);
            }
            finally
            {
                // The callback is restored even if BuildUrl throws; otherwise the process-wide
                // callback would go on accepting every later certificate.
                ServicePointManager.ServerCertificateValidationCallback = previous;
                Cursor.Current = Cursors.Default;
            }

            // The chain is not shown when the check fails.
            if (!bVerified)
            {
                Utils.Warn("Please make sure that the entered server address is valid!");
                return;
            }

            // A connection kept alive would skip the handshake, and with it the callback, next time.
            ServicePointManager.FindServicePoint(new Uri(url)).CloseConnectionGroup(null);

            foreach (X509Certificate2 cert in chain)
            {
                // Each top-level node is labeled with the subject's simple name, and its Tag keeps
                // the certificate for btnSave_Click.
                TreeNode node = tvCerts.Nodes.Add(cert.GetNameInfo(X509NameType.SimpleName, false));
                node.Tag = cert;
                node.Nodes.Add(string.Format("Issuer: {0}", cert.GetNameInfo(X509NameType.SimpleName, true)));
                node.Nodes.Add(string.Format("Expiration Date: {0}", cert.NotAfter.ToShortDateString()));
                node.Nodes.Add(string.Format("Serial Number: {0}", cert.SerialNumber));
                node.Nodes.Add(string.Format("Thumbprint: {0}", cert.Thumbprint));
            }
            tvCerts.ExpandAll();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // A selected detail line saves the certificate it belongs to.
            TreeNode node = tvCerts.SelectedNode;
            if (node != null && node.Parent != null)
                node = node.Parent;
            // node is null only when nothing is selected.
            if (node == null)
            {
                Utils.Warn("Please select a certificate!");
                return;
            }

            // Every top-level node gets an X509Certificate2 in its Tag in btnGetCerts_Click, so
            // this cast matches what is stored.
            Wizard.InvokeExportWizard((X509Certificate2)node.Tag);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblURL = new Label();
            this.txURL = new TextBox();
            this.btnGetCerts = new Button();
            this.btnSave = new Button();
            this.btnClose = new Button();
            this.tvCerts = new TreeView();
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
            // btnGetCerts
            // 
            this.btnGetCerts.Location = new Point(15, 235);
            this.btnGetCerts.Name = "btnGetCerts";
            this.btnGetCerts.Size = new Size(125, 23);
            this.btnGetCerts.TabIndex = 3;
            this.btnGetCerts.Text = "Get Certificates";
            this.btnGetCerts.UseVisualStyleBackColor = true;
            this.btnGetCerts.Click += new EventHandler(this.btnGetCerts_Click);
            // 
            // btnSave
            // 
            this.btnSave.Location = new Point(146, 235);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(125, 23);
            this.btnSave.TabIndex = 4;
            this.btnSave.Text = "Save Certificate";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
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
            // tvCerts
            // 
            this.tvCerts.HideSelection = false;
            this.tvCerts.Location = new Point(15, 54);
            this.tvCerts.Name = "tvCerts";
            this.tvCerts.Size = new Size(587, 175);
            this.tvCerts.TabIndex = 2;
            // 
            // ServerForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(614, 272);
            this.Controls.Add(this.tvCerts);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnGetCerts);
            this.Controls.Add(this.txURL);
            this.Controls.Add(this.lblURL);
            this.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ServerForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Server Certificates";
            this.Shown += new EventHandler(this.ServerForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
