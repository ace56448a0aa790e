/*
 * A fixed-size About dialog that shows the application name, the assembly version and a page link,
 * all filled in after the controls are built. Clicking the link passes the page address to
 * Process.Start, and OK closes the dialog. The Enter key also closes it, because OK is the
 * AcceptButton.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace VelriDor
{
    public class AboutForm : Form
    {
        private IContainer components;
        private Label lblName;
        private Label lblVersion;
        private LinkLabel lnkPage;
        private Button btnOK;

        public AboutForm()
        {
            // This must run first, because the labels are created here and are null until then.
            InitializeComponent();
            lblName.Text = Utils.appName;
            lblVersion.Text = string.Format("Version {0}", typeof(AboutForm).Assembly.GetName().Version);
            lnkPage.Text = Utils.appPage;
        }

        private void lnkPage_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(Utils.appPage);
        }

        private void btnOK_Click(object sender, EventArgs e)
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
            this.lblName = new Label();
            this.lblVersion = new Label();
            this.lnkPage = new LinkLabel();
            this.btnOK = new Button();
            this.SuspendLayout();
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblName.Location = new Point(12, 12);
            this.lblName.Name = "lblName";
            this.lblName.TabIndex = 0;
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Location = new Point(12, 34);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.TabIndex = 1;
            // 
            // lnkPage
            // 
            this.lnkPage.AutoSize = true;
            this.lnkPage.Location = new Point(12, 56);
            this.lnkPage.Name = "lnkPage";
            this.lnkPage.TabIndex = 2;
            this.lnkPage.TabStop = true;
            this.lnkPage.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkPage_LinkClicked);
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(207, 84);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // AboutForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(294, 119);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.lnkPage);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblName);
            this.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "About VelriDor Manager";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
