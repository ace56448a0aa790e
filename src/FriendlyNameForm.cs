/*
 * A dialog that edits the friendly name of one certificate in a given store and location. The
 * constructor keeps the certificate and the store details and shows the current name. OK opens
 * that store read-write, finds the store's copy by thumbprint and sets the trimmed text on it.
 * Cancel, or Escape through CancelButton, closes the dialog without changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace VelriDor
{
    public class FriendlyNameForm : Form
    {
        private IContainer components;
        private Label lblName;
        private TextBox txName;
        private Button btnOK;
        private Button btnCancel;
        private X509Certificate2 _cert;
        private StoreName _name;
        private StoreLocation _loc;

        public FriendlyNameForm(X509Certificate2 cert, StoreName name, StoreLocation loc)
        {
            InitializeComponent();
            _cert = cert;
            _name = name;
            _loc = loc;
            txName.Text = cert.FriendlyName;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            X509Store store = null;
            try
            {
                // The name is set on the store's own copy, found again by thumbprint, so that it
                // is kept in the store.
                store = new X509Store(_name, _loc);
                // OpenExistingOnly makes Open fail on a missing store instead of creating one, and
                // the catch shows that error.
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindByThumbprint, _cert.Thumbprint, false);
                // If the certificate is no longer in the store, the collection is empty and
                // indexing throws; the catch reports this and the dialog stays open.
                collection[0].FriendlyName = txName.Text.Trim();
                // Setting DialogResult closes the modal dialog, and this is reached only on
                // success.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Utils.Error(ex.Message);
            }
            finally
            {
                if (store != null) store.Close();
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
            this.lblName = new Label();
            this.txName = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Location = new Point(12, 9);
            this.lblName.Name = "lblName";
            this.lblName.Size = new Size(80, 13);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "Friendly Name";
            // 
            // txName
            // 
            this.txName.Location = new Point(15, 26);
            this.txName.Name = "txName";
            this.txName.Size = new Size(317, 22);
            this.txName.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(176, 58);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(257, 58);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // FriendlyNameForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(344, 93);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.txName);
            this.Controls.Add(this.lblName);
            this.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FriendlyNameForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "VelriDor Manager - Edit Friendly Name";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
