/*
 * A dialog that shows a request's PEM read-only, lets the user choose the product type, and posts
 * both as form fields to Utils.postUrl. The server's reply is decoded as UTF-8 and shown to the
 * user, and then the dialog closes with OK. A WebException leaves the dialog open and shows a
 * warning to try again later.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace VelriDor
{
    public class SendCSRForm : Form
    {
        private IContainer components;
        private Label lblType;
        private ComboBox cbType;
        private Label lblCSR;
        private TextBox txCSR;
        private Button btnSend;
        private Button btnCancel;

        public SendCSRForm(string csr, bool isWild, bool hasSAN)
        {
            InitializeComponent();
            txCSR.Text = csr;
            // Wildcard, else Multi-Domain, else Single Domain
            cbType.SelectedIndex = isWild ? 1 : hasSAN ? 2 : 0;
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                using (WebClient client = new WebClient())
                {
                    NameValueCollection values = new NameValueCollection();
                    values.Add("csr", txCSR.Text);
                    // cbType.Text is the display text of the chosen item, such as "Wildcard SSL",
                    // so the server receives that label.
                    values.Add("product", cbType.Text);
                    string reply = Encoding.UTF8.GetString(client.UploadValues(Utils.postUrl, values));
                    // The cursor is reset before the message box opens, so it does not stay busy
                    // while the reply is shown.
                    Cursor.Current = Cursors.Default;
                    Utils.Inform(reply);
                    DialogResult = DialogResult.OK;
                }
            }
            catch (WebException ex)
            {
                Cursor.Current = Cursors.Default;
                // The exception message starts the warning, so a timeout message is shown followed
                // by the retry hint.
                Utils.Warn(string.Format("{0}!\r\nPlease try again in a few minutes.", ex.Message));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblType = new Label();
            this.cbType = new ComboBox();
            this.lblCSR = new Label();
            this.txCSR = new TextBox();
            this.btnSend = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblType
            // 
            this.lblType.AutoSize = true;
            this.lblType.Location = new Point(12, 9);
            this.lblType.Name = "lblType";
            this.lblType.Size = new Size(91, 13);
            this.lblType.TabIndex = 0;
            this.lblType.Text = "Certificate Type";
            // 
            // cbType
            // 
            this.cbType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbType.Items.AddRange(new object[] {
            "Single Domain SSL",
            "Wildcard SSL",
            "Multi-Domain (SAN) SSL"});
            this.cbType.Location = new Point(15, 26);
            this.cbType.Name = "cbType";
            this.cbType.Size = new Size(200, 21);
            this.cbType.TabIndex = 1;
            // 
            // lblCSR
            // 
            this.lblCSR.AutoSize = true;
            this.lblCSR.Location = new Point(12, 55);
            this.lblCSR.Name = "lblCSR";
            this.lblCSR.Size = new Size(28, 13);
            this.lblCSR.TabIndex = 2;
            this.lblCSR.Text = "CSR";
            // 
            // txCSR
            // 
            this.txCSR.Font = new Font("Courier New", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txCSR.Location = new Point(15, 72);
            this.txCSR.Multiline = true;
            this.txCSR.Name = "txCSR";
            this.txCSR.ReadOnly = true;
            this.txCSR.ScrollBars = ScrollBars.Vertical;
            this.txCSR.Size = new Size(587, 200);
            this.txCSR.TabIndex = 3;
            // 
            // btnSend
            // 
            this.btnSend.Location = new Point(446, 280);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new Size(75, 23);
            this.btnSend.TabIndex = 4;
            this.btnSend.Text = "Send";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new EventHandler(this.btnSend_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(527, 280);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // SendCSRForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(614, 315);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.txCSR);
            this.Controls.Add(this.lblCSR);
            this.Controls.Add(this.cbType);
            this.Controls.Add(this.lblType);
            this.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SendCSRForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "VelriDor Manager - Send CSR to CA";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
