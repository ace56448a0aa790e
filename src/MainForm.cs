/*
 * The main window lists the certificates of one Windows X.509 store and offers actions on the
 * selected certificate. Both store drop-downs call RefreshCerts. RefreshCerts clears the list
 * view, reopens the chosen store, and rebuilds the list view rows and the certificates list in the
 * same order, so a row's Index finds its certificate. Menu and button handlers read that single
 * selection, open dialogs or wizards, and call RefreshCerts again after a change. The Shown
 * handler picks default store selections, and that triggers the first load.
 */
#region Using Directives

using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

#endregion

namespace VelriDor
{
	public class MainForm : Form
	{
		#region Private Fields

		private IContainer components = null;
		private Panel pnlButtons;
		private Button btnGenCsr;
		private Panel pnlTop;
		private ComboBox cbStoreName;
		private Panel pnlList;
		private ListView lvCert;
		private ColumnHeader chName;
		private ColumnHeader chExpiration;
		private ColumnHeader chSerial;
		private Label lblStoreName;
		private Button btnExit;
		private Label lblStoreLocation;
		private ComboBox cbStoreLoc;
		private Button btnAbout;
		private Button btnDiag;
		private ContextMenuStrip cmOptions;
		private ToolStripMenuItem tsCSR;
		private ToolStripSeparator tsSep;
		private ToolStripMenuItem tsExport;
		private ToolStripMenuItem tsDelete;
		private Button btnImport;
		private ColumnHeader chIssuer;
		/// <summary>
		/// Certificates of the last loaded store, kept in the same order as the lvCert rows.
		/// Handlers index it with the selected item's Index, so it must always be rebuilt together
		/// with the list view. It is null until RefreshCerts first succeeds in creating it.
		/// </summary>
		private List<X509Certificate2> certificates;
		private ColumnHeader chFriendlyName;
		private Button btnDelete;
		private ContextMenuStrip cmDiag;
		private ToolStripMenuItem tsServerCert;
		private ToolStripMenuItem tsSslDiag;
		private Button btnUpdate;
		private ContextMenuStrip cmImport;
		private ToolStripMenuItem tsImport;
		private OpenFileDialog dlgOpen;
		private ToolStripMenuItem tsCompleteCsr;
		private Label lblDesc;
		private ToolTip toolTip;
		private PictureBox pbLogo;
		private ToolStripMenuItem tsFriendlyName;

		#endregion

		#region Dispose Override

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Designer

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.pnlButtons = new System.Windows.Forms.Panel();
			this.btnUpdate = new System.Windows.Forms.Button();
			this.btnDelete = new System.Windows.Forms.Button();
			this.btnImport = new System.Windows.Forms.Button();
			this.btnDiag = new System.Windows.Forms.Button();
			this.btnAbout = new System.Windows.Forms.Button();
			this.btnExit = new System.Windows.Forms.Button();
			this.btnGenCsr = new System.Windows.Forms.Button();
			this.pnlTop = new System.Windows.Forms.Panel();
			this.pbLogo = new System.Windows.Forms.PictureBox();
			this.lblDesc = new System.Windows.Forms.Label();
			this.lblStoreLocation = new System.Windows.Forms.Label();
			this.cbStoreLoc = new System.Windows.Forms.ComboBox();
			this.lblStoreName = new System.Windows.Forms.Label();
			this.cbStoreName = new System.Windows.Forms.ComboBox();
			this.pnlList = new System.Windows.Forms.Panel();
			this.lvCert = new System.Windows.Forms.ListView();
			this.chName = new System.Windows.Forms.ColumnHeader();
			this.chIssuer = new System.Windows.Forms.ColumnHeader();
			this.chExpiration = new System.Windows.Forms.ColumnHeader();
			this.chSerial = new System.Windows.Forms.ColumnHeader();
			this.chFriendlyName = new System.Windows.Forms.ColumnHeader();
			this.cmOptions = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.tsCSR = new System.Windows.Forms.ToolStripMenuItem();
			this.tsFriendlyName = new System.Windows.Forms.ToolStripMenuItem();
			this.tsSep = new System.Windows.Forms.ToolStripSeparator();
			this.tsExport = new System.Windows.Forms.ToolStripMenuItem();
			this.tsDelete = new System.Windows.Forms.ToolStripMenuItem();
			this.cmDiag = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.tsServerCert = new System.Windows.Forms.ToolStripMenuItem();
			this.tsSslDiag = new System.Windows.Forms.ToolStripMenuItem();
			this.cmImport = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.tsImport = new System.Windows.Forms.ToolStripMenuItem();
			this.tsCompleteCsr = new System.Windows.Forms.ToolStripMenuItem();
			this.dlgOpen = new System.Windows.Forms.OpenFileDialog();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.pnlButtons.SuspendLayout();
			this.pnlTop.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pbLogo)).BeginInit();
			this.pnlList.SuspendLayout();
			this.cmOptions.SuspendLayout();
			this.cmDiag.SuspendLayout();
			this.cmImport.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlButtons
			// 
			this.pnlButtons.Controls.Add(this.btnUpdate);
			this.pnlButtons.Controls.Add(this.btnDelete);
			this.pnlButtons.Controls.Add(this.btnImport);
			this.pnlButtons.Controls.Add(this.btnDiag);
			this.pnlButtons.Controls.Add(this.btnAbout);
			this.pnlButtons.Controls.Add(this.btnExit);
			this.pnlButtons.Controls.Add(this.btnGenCsr);
			this.pnlButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pnlButtons.Location = new System.Drawing.Point(0, 394);
			this.pnlButtons.Name = "pnlButtons";
			this.pnlButtons.Size = new System.Drawing.Size(974, 50);
			this.pnlButtons.TabIndex = 2;
			// 
			// btnUpdate
			// 
			this.btnUpdate.Location = new System.Drawing.Point(725, 14);
			this.btnUpdate.Name = "btnUpdate";
			this.btnUpdate.Size = new System.Drawing.Size(75, 23);
			this.btnUpdate.TabIndex = 4;
			this.btnUpdate.Text = "Update";
			this.btnUpdate.UseVisualStyleBackColor = true;
			this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
			// 
			// btnDelete
			// 
			this.btnDelete.Location = new System.Drawing.Point(390, 14);
			this.btnDelete.Name = "btnDelete";
			this.btnDelete.Size = new System.Drawing.Size(120, 23);
			this.btnDelete.TabIndex = 3;
			this.btnDelete.Text = "Delete Certificate";
			this.btnDelete.UseVisualStyleBackColor = true;
			this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
			// 
			// btnImport
			// 
			this.btnImport.Location = new System.Drawing.Point(138, 14);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new System.Drawing.Size(120, 23);
			this.btnImport.TabIndex = 1;
			this.btnImport.Text = "Import Certificate";
			this.btnImport.UseVisualStyleBackColor = true;
			this.btnImport.Click += new System.EventHandler(this.btnImport_Click);
			// 
			// btnDiag
			// 
			this.btnDiag.Location = new System.Drawing.Point(264, 14);
			this.btnDiag.Name = "btnDiag";
			this.btnDiag.Size = new System.Drawing.Size(120, 23);
			this.btnDiag.TabIndex = 2;
			this.btnDiag.Text = "Info && Diagnostics";
			this.btnDiag.UseVisualStyleBackColor = true;
			this.btnDiag.Click += new System.EventHandler(this.btnDiag_Click);
			// 
			// btnAbout
			// 
			this.btnAbout.Location = new System.Drawing.Point(806, 14);
			this.btnAbout.Name = "btnAbout";
			this.btnAbout.Size = new System.Drawing.Size(75, 23);
			this.btnAbout.TabIndex = 5;
			this.btnAbout.Text = "About";
			this.btnAbout.UseVisualStyleBackColor = true;
			this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
			// 
			// btnExit
			// 
			this.btnExit.Location = new System.Drawing.Point(887, 14);
			this.btnExit.Name = "btnExit";
			this.btnExit.Size = new System.Drawing.Size(75, 23);
			this.btnExit.TabIndex = 6;
			this.btnExit.Text = "Exit";
			this.btnExit.UseVisualStyleBackColor = true;
			this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
			// 
			// btnGenCsr
			// 
			this.btnGenCsr.Location = new System.Drawing.Point(12, 14);
			this.btnGenCsr.Name = "btnGenCsr";
			this.btnGenCsr.Size = new System.Drawing.Size(120, 23);
			this.btnGenCsr.TabIndex = 0;
			this.btnGenCsr.Text = "Generate CSR";
			this.btnGenCsr.UseVisualStyleBackColor = true;
			this.btnGenCsr.Click += new System.EventHandler(this.btnGenCsr_Click);
			// 
			// pnlTop
			// 
			this.pnlTop.Controls.Add(this.pbLogo);
			this.pnlTop.Controls.Add(this.lblDesc);
			this.pnlTop.Controls.Add(this.lblStoreLocation);
			this.pnlTop.Controls.Add(this.cbStoreLoc);
			this.pnlTop.Controls.Add(this.lblStoreName);
			this.pnlTop.Controls.Add(this.cbStoreName);
			this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlTop.Location = new System.Drawing.Point(0, 0);
			this.pnlTop.Name = "pnlTop";
			this.pnlTop.Size = new System.Drawing.Size(974, 74);
			this.pnlTop.TabIndex = 0;
			// 
			// pbLogo
			// 
			this.pbLogo.Image = ((System.Drawing.Image)(resources.GetObject("pbLogo.Image")));
			this.pbLogo.Location = new System.Drawing.Point(751, 20);
			this.pbLogo.Name = "pbLogo";
			this.pbLogo.Size = new System.Drawing.Size(211, 35);
			this.pbLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pbLogo.TabIndex = 7;
			this.pbLogo.TabStop = false;
			// 
			// lblDesc
			// 
			this.lblDesc.AutoSize = true;
			this.lblDesc.Cursor = System.Windows.Forms.Cursors.Hand;
			this.lblDesc.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblDesc.Location = new System.Drawing.Point(232, 18);
			this.lblDesc.Name = "lblDesc";
			this.lblDesc.Size = new System.Drawing.Size(512, 39);
			this.lblDesc.TabIndex = 6;
			this.lblDesc.Text = resources.GetString("lblDesc.Text");
			this.lblDesc.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblDesc.Click += new System.EventHandler(this.lblDesc_Click);
			// 
			// lblStoreLocation
			// 
			this.lblStoreLocation.AutoSize = true;
			this.lblStoreLocation.Location = new System.Drawing.Point(9, 44);
			this.lblStoreLocation.Name = "lblStoreLocation";
			this.lblStoreLocation.Size = new System.Drawing.Size(81, 13);
			this.lblStoreLocation.TabIndex = 2;
			this.lblStoreLocation.Text = "Store Location";
			this.lblStoreLocation.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cbStoreLoc
			// 
			this.cbStoreLoc.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbStoreLoc.FormattingEnabled = true;
			this.cbStoreLoc.Items.AddRange(new object[] {
            "Current User",
            "Local Machine"});
			this.cbStoreLoc.Location = new System.Drawing.Point(96, 40);
			this.cbStoreLoc.Name = "cbStoreLoc";
			this.cbStoreLoc.Size = new System.Drawing.Size(128, 21);
			this.cbStoreLoc.TabIndex = 3;
			this.cbStoreLoc.SelectedIndexChanged += new System.EventHandler(this.RefreshCerts);
			// 
			// lblStoreName
			// 
			this.lblStoreName.AutoSize = true;
			this.lblStoreName.Location = new System.Drawing.Point(9, 17);
			this.lblStoreName.Name = "lblStoreName";
			this.lblStoreName.Size = new System.Drawing.Size(66, 13);
			this.lblStoreName.TabIndex = 0;
			this.lblStoreName.Text = "Store Name";
			this.lblStoreName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cbStoreName
			// 
			this.cbStoreName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbStoreName.FormattingEnabled = true;
			this.cbStoreName.Items.AddRange(new object[] {
            "Address Book",
            "Auth Root",
            "Certificate Authority",
            "Disallowed",
            "Personal",
            "Root",
            "Trusted People",
            "Trusted Publisher"});
			this.cbStoreName.Location = new System.Drawing.Point(96, 13);
			this.cbStoreName.Name = "cbStoreName";
			this.cbStoreName.Size = new System.Drawing.Size(128, 21);
			this.cbStoreName.TabIndex = 1;
			this.cbStoreName.SelectedIndexChanged += new System.EventHandler(this.RefreshCerts);
			// 
			// pnlList
			// 
			this.pnlList.Controls.Add(this.lvCert);
			this.pnlList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlList.Location = new System.Drawing.Point(0, 74);
			this.pnlList.Name = "pnlList";
			this.pnlList.Size = new System.Drawing.Size(974, 320);
			this.pnlList.TabIndex = 1;
			// 
			// lvCert
			// 
			this.lvCert.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chName,
            this.chIssuer,
            this.chExpiration,
            this.chSerial,
            this.chFriendlyName});
			this.lvCert.ContextMenuStrip = this.cmOptions;
			this.lvCert.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvCert.FullRowSelect = true;
			this.lvCert.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lvCert.HideSelection = false;
			this.lvCert.Location = new System.Drawing.Point(0, 0);
			this.lvCert.MultiSelect = false;
			this.lvCert.Name = "lvCert";
			this.lvCert.ShowItemToolTips = true;
			this.lvCert.Size = new System.Drawing.Size(974, 320);
			this.lvCert.TabIndex = 0;
			this.lvCert.UseCompatibleStateImageBehavior = false;
			this.lvCert.View = System.Windows.Forms.View.Details;
			this.lvCert.ColumnWidthChanging += new System.Windows.Forms.ColumnWidthChangingEventHandler(this.lvCert_ColumnWidthChanging);
			this.lvCert.SelectedIndexChanged += new System.EventHandler(this.lvCert_SelectedIndexChanged);
			this.lvCert.DoubleClick += new System.EventHandler(this.lvCert_DoubleClick);
			// 
			// chName
			// 
			this.chName.Text = "Certificate Name";
			this.chName.Width = 220;
			// 
			// chIssuer
			// 
			this.chIssuer.Text = "Issuer";
			this.chIssuer.Width = 190;
			// 
			// chExpiration
			// 
			this.chExpiration.Text = "Expiration Date";
			this.chExpiration.Width = 95;
			// 
			// chSerial
			// 
			this.chSerial.Text = "Serial Number";
			this.chSerial.Width = 220;
			// 
			// chFriendlyName
			// 
			this.chFriendlyName.Text = "Friendly Name";
			this.chFriendlyName.Width = 228;
			// 
			// cmOptions
			// 
			this.cmOptions.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsCSR,
            this.tsFriendlyName,
            this.tsSep,
            this.tsExport,
            this.tsDelete});
			this.cmOptions.Name = "cmOptions";
			this.cmOptions.Size = new System.Drawing.Size(175, 120);
			this.cmOptions.Opening += new System.ComponentModel.CancelEventHandler(this.cmOptions_Opening);
			// 
			// tsCSR
			// 
			this.tsCSR.Name = "tsCSR";
			this.tsCSR.Size = new System.Drawing.Size(174, 22);
			this.tsCSR.Text = "Generate CSR";
			this.tsCSR.Click += new System.EventHandler(this.btnGenCsr_Click);
			// 
			// tsFriendlyName
			// 
			this.tsFriendlyName.Name = "tsFriendlyName";
			this.tsFriendlyName.Size = new System.Drawing.Size(174, 22);
			this.tsFriendlyName.Text = "Edit Friendly Name";
			this.tsFriendlyName.Click += new System.EventHandler(this.tsFriendlyName_Click);
			// 
			// tsSep
			// 
			this.tsSep.Name = "tsSep";
			this.tsSep.Size = new System.Drawing.Size(171, 6);
			// 
			// tsExport
			// 
			this.tsExport.Name = "tsExport";
			this.tsExport.Size = new System.Drawing.Size(174, 22);
			this.tsExport.Text = "Export";
			this.tsExport.Click += new System.EventHandler(this.tsExport_Click);
			// 
			// tsDelete
			// 
			this.tsDelete.Name = "tsDelete";
			this.tsDelete.Size = new System.Drawing.Size(174, 22);
			this.tsDelete.Text = "Delete";
			this.tsDelete.Click += new System.EventHandler(this.tsDelete_Click);
			// 
			// cmDiag
			// 
			this.cmDiag.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsServerCert,
            this.tsSslDiag});
			this.cmDiag.Name = "cmDiag";
			this.cmDiag.Size = new System.Drawing.Size(169, 48);
			// 
			// tsServerCert
			// 
			this.tsServerCert.Name = "tsServerCert";
			this.tsServerCert.Size = new System.Drawing.Size(168, 22);
			this.tsServerCert.Text = "Server Certificates";
			this.tsServerCert.Click += new System.EventHandler(this.tsServerCert_Click);
			// 
			// tsSslDiag
			// 
			this.tsSslDiag.Name = "tsSslDiag";
			this.tsSslDiag.Size = new System.Drawing.Size(168, 22);
			this.tsSslDiag.Text = "SSL Diagnostics";
			this.tsSslDiag.Click += new System.EventHandler(this.tsSslDiag_Click);
			// 
			// cmImport
			// 
			this.cmImport.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsCompleteCsr,
            this.tsImport});
			this.cmImport.Name = "cmImport";
			this.cmImport.Size = new System.Drawing.Size(229, 70);
			// 
			// tsImport
			// 
			this.tsImport.Name = "tsImport";
			this.tsImport.Size = new System.Drawing.Size(228, 22);
			this.tsImport.Text = "Import";
			this.tsImport.Click += new System.EventHandler(this.tsImport_Click);
			// 
			// tsCompleteCsr
			// 
			this.tsCompleteCsr.Name = "tsCompleteCsr";
			this.tsCompleteCsr.Size = new System.Drawing.Size(228, 22);
			this.tsCompleteCsr.Text = "Complete Certificate Request";
			this.tsCompleteCsr.Click += new System.EventHandler(this.tsCompleteCsr_Click);
			// 
			// dlgOpen
			// 
			this.dlgOpen.Filter = "X.509 Certificate (*.cer, *.crt)|*.cer;*.crt";
			this.dlgOpen.Title = "Complete Certificate Request";
			// 
			// toolTip
			// 
			this.toolTip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(974, 444);
			this.Controls.Add(this.pnlList);
			this.Controls.Add(this.pnlTop);
			this.Controls.Add(this.pnlButtons);
			this.DoubleBuffered = true;
			this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "VelriDor Manager";
			this.Shown += new System.EventHandler(this.MainForm_Shown);
			this.pnlButtons.ResumeLayout(false);
			this.pnlTop.ResumeLayout(false);
			this.pnlTop.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
			this.pnlList.ResumeLayout(false);
			this.cmOptions.ResumeLayout(false);
			this.cmDiag.ResumeLayout(false);
			this.cmImport.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Bind custom context menu on WndProc processing
		/// </summary>
		protected override void WndProc(ref System.Windows.Forms.Message msg)
		{
			CustomCtxMenu.WndProcContext(msg);
			base.WndProc(ref msg);
		}

		/// <summary>
		/// CustomCtxMenu.AppendMenuGroup receives this.Handle. Reading Handle creates the window
		/// handle, so this call comes after InitializeComponent has built the controls.
		/// </summary>
		public MainForm()
		{
			// Required for Windows Form Designer support
			this.InitializeComponent();

			// Append context menu
			CustomCtxMenu.AppendMenuGroup(this.Handle);
		}

		private void MainForm_Shown(object sender, System.EventArgs e)
		{
			// The chained assignment gives the window title and the tooltip title the same
			// application name.
			this.Text = toolTip.ToolTipTitle = Utils.appName;
			btnDelete.Enabled = false;
			try
			{
				// Setting SelectedIndex raises SelectedIndexChanged, which runs RefreshCerts. This
				// first call returns early because no location is selected yet, so the list loads
				// on the next assignment.
				cbStoreName.SelectedIndex = 4; //Personal
				// On a Windows Server machine the default location is Local Machine (index 1);
				// otherwise it is Current User (index 0).
				cbStoreLoc.SelectedIndex = Utils.IsWindowsServer ? 1 : 0;
			}
			catch
			{
				// If anything in the try block throws, the defaults fall back to Personal and
				// Current User.
				cbStoreName.SelectedIndex = 4; //Personal
				cbStoreLoc.SelectedIndex = 0; //Current User
			}
		}

		private void lblDesc_Click(object sender, System.EventArgs e)
		{
			Process.Start("http://www.certtools.example/manager");
		}

		private void RefreshCerts(object sender, System.EventArgs e)
		{
			// Either combo can still be unselected while the other is being set during startup;
			// without both, no store can be named.
			if (cbStoreName.SelectedIndex < 0 || cbStoreLoc.SelectedIndex < 0)
			{
				return;
			}

			X509Store store = null;

			try
			{
				lvCert.Items.Clear();

				StoreName name;
				StoreLocation loc;

				try
				{
					// The combo items follow the StoreName enum order, and that enum starts at 1.
					// For example, index 4 "Personal" + 1 = 5 = StoreName.My. Likewise, location
					// index 1 "Local Machine" + 1 = 2 = StoreLocation.LocalMachine.
					name = (StoreName)(cbStoreName.SelectedIndex + 1);
					if (cbStoreLoc.SelectedIndex < 0)
					{
						loc = StoreLocation.CurrentUser;
					}
					else
					{
						loc = (StoreLocation)(cbStoreLoc.SelectedIndex + 1);
					}
				}
				catch
				{
					name = StoreName.My;
					loc = StoreLocation.CurrentUser;
				}

				store = new X509Store(name, loc);
				// OpenExistingOnly stops a missing store from being created. The failure goes to
				// the catch block, which shows the error and leaves the list empty.
				store.Open(OpenFlags.OpenExistingOnly);

				// A fresh list replaces the old one so that indexes line up with the new rows.
				certificates = new List<X509Certificate2>(store.Certificates.Count);

				foreach (X509Certificate2 cert in store.Certificates)
				{
					ListViewItem item = new ListViewItem(cert.GetNameInfo(X509NameType.SimpleName, false));
					// Passing true returns the issuer's simple name instead of the subject's.
					item.SubItems.Add(cert.GetNameInfo(X509NameType.SimpleName, true));
					item.SubItems.Add(cert.NotAfter.ToShortDateString());
					item.SubItems.Add(cert.SerialNumber);
					item.SubItems.Add(cert.FriendlyName);

					lvCert.Items.Add(item);
					certificates.Add(cert);
				}
			}
			catch (System.Exception ex)
			{
				Utils.Error(ex.Message);
			}
			finally
			{
				if (store != null)
				{
					store.Close();
				}
				// After a reload nothing is selected. The selection handler is called directly so
				// that the Delete button is disabled again.
				lvCert.SelectedItems.Clear();
				this.lvCert_SelectedIndexChanged(sender, e);
			}
		}

		private void lvCert_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Delete is enabled only when exactly one row is selected.
			btnDelete.Enabled = lvCert.SelectedItems != null && lvCert.SelectedItems.Count == 1;
		}

		private void lvCert_DoubleClick(object sender, System.EventArgs e)
		{
			if (lvCert.SelectedItems != null && lvCert.SelectedItems.Count == 1)
			{
				X509Certificate2 cert = certificates[lvCert.SelectedItems[0].Index];
				if (cert != null)
				{
					X509Certificate2UI.DisplayCertificate(cert);
				}
			}
		}

		/// <summary>
		/// Every column resize is cancelled, which keeps the widths set in the designer.
		/// </summary>
		private void lvCert_ColumnWidthChanging(object sender, ColumnWidthChangingEventArgs e)
		{
			// Keep the same column width
			e.NewWidth = lvCert.Columns[e.ColumnIndex].Width;
			e.Cancel = true;
		}

		/// <summary>
		/// Every menu item (the separator is skipped by the type check) is enabled only for exactly
		/// one selected row. This includes Generate CSR, even though the button version also works
		/// with no selection.
		/// </summary>
		private void cmOptions_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Disable menu items if no row is selected
			foreach (object obj in cmOptions.Items)
			{
				if (obj is ToolStripMenuItem)
				{
					(obj as ToolStripMenuItem).Enabled = lvCert.SelectedItems != null && lvCert.SelectedItems.Count == 1;
				}
			}
		}

		private void tsExport_Click(object sender, System.EventArgs e)
		{
			if (lvCert.SelectedItems != null && lvCert.SelectedItems.Count == 1)
			{
				X509Certificate2 cert = certificates[lvCert.SelectedItems[0].Index];
				if (cert != null)
				{
					Wizard.InvokeExportWizard(cert);
				}
			}
		}

		private void tsFriendlyName_Click(object sender, System.EventArgs e)
		{
			if (lvCert.SelectedItems != null && lvCert.SelectedItems.Count == 1)
			{
				X509Certificate2 cert = certificates[lvCert.SelectedItems[0].Index];
				// This uses the same index + 1 mapping as RefreshCerts, so the dialog can reopen
				// the store the certificate came from. When the dialog returns OK, the list
				// reloads to show the new name.
				StoreName name = (StoreName)(cbStoreName.SelectedIndex + 1);
				StoreLocation loc = (StoreLocation)(cbStoreLoc.SelectedIndex + 1);
				DialogResult res;
				using (FriendlyNameForm friendlyNameForm = new FriendlyNameForm(cert, name, loc))
				{
					// Show the dialog modally and keep its result
					res = friendlyNameForm.ShowDialog();
				}
				if (res == DialogResult.OK)
				{
					this.RefreshCerts(sender, e);
				}
			}
		}

		private void tsDelete_Click(object sender, System.EventArgs e)
		{
			if (lvCert.SelectedItems != null && lvCert.SelectedItems.Count == 1)
			{
				X509Certificate2 cert = certificates[lvCert.SelectedItems[0].Index];
				string subject = cert.GetNameInfo(X509NameType.SimpleName, false);
				string text = string.Format("You have selected {0} for removal.\r\nDo you want to continue?", subject);
				if (cert != null && Utils.Confirm(text) == DialogResult.Yes)
				{
					StoreName name = (StoreName)(cbStoreName.SelectedIndex + 1);
					StoreLocation loc = (StoreLocation)(cbStoreLoc.SelectedIndex + 1);
					X509Store store = null;
					try
					{
						store = new X509Store(name, loc);
						store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
						// The certificate is found again by thumbprint in a read-write handle to
						// the store. It is removed only if there is exactly one match; zero or
						// several matches leave the store unchanged, but the list is still
						// reloaded.
						X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
						if (collection != null && collection.Count == 1)
						{
							store.Remove(collection[0]);
						}
						this.RefreshCerts(sender, e);
					}
					catch (System.Exception ex)
					{
						Utils.Error(ex.Message);
					}
					finally
					{
						if (store != null)
						{
							store.Close();
						}
					}
				}
			}
		}

		private void tsImport_Click(object sender, System.EventArgs e)
		{
			// The list reloads only when the wizard reports success.
			if (Wizard.InvokeImportWizard(string.Empty))
			{
				this.RefreshCerts(sender, e);
			}
		}

		private void tsCompleteCsr_Click(object sender, System.EventArgs e)
		{
			// Clearing FileName stops the previous path from being preselected.
			dlgOpen.FileName = string.Empty;
			if (dlgOpen.ShowDialog() == DialogResult.OK)
			{
				// DoEvents lets the window repaint after the dialog closes, before the wait cursor
				// is shown and the blocking CompleteCSR call runs.
				Application.DoEvents();
				Cursor.Current = Cursors.WaitCursor;
				if (CSR.CompleteCSR(dlgOpen.FileName))
				{
					Application.DoEvents();
					Cursor.Current = Cursors.Default;
					Utils.Inform("The Certificate Request was completed successfully!");
					// Changing these indexes triggers RefreshCerts through SelectedIndexChanged.
					// The explicit call below also covers the case where Personal and Local
					// Machine were already selected and no event fired.
					cbStoreName.SelectedIndex = 4; //Personal
					cbStoreLoc.SelectedIndex = 1; //Local Machine
					this.RefreshCerts(sender, e);
				}
				// The cursor is restored whether CompleteCSR succeeded or not.
				Application.DoEvents();
				Cursor.Current = Cursors.Default;
			}
		}

		private void tsServerCert_Click(object sender, System.EventArgs e)
		{
			using (ServerForm serverForm = new ServerForm())
			{
				serverForm.ShowDialog();
			}
		}

		private void tsSslDiag_Click(object sender, System.EventArgs e)
		{
			using (DiagnosticsForm diagForm = new DiagnosticsForm())
			{
				diagForm.ShowDialog();
			}
		}

		private void btnGenCsr_Click(object sender, System.EventArgs e)
		{
			GenCSRForm genForm;
			// With exactly one row selected, the CSR form starts from that certificate; otherwise
			// it opens blank.
			if (lvCert.SelectedItems != null && lvCert.SelectedItems.Count == 1)
			{
				X509Certificate2 cert = certificates[lvCert.SelectedItems[0].Index];
				genForm = new GenCSRForm(cert);
			}
			else
			{
				genForm = new GenCSRForm();
			}

			using (genForm)
			{
				genForm.ShowDialog();
			}
		}

		private void btnImport_Click(object sender, System.EventArgs e)
		{
			// The import menu opens at the mouse position rather than anchored to the button.
			cmImport.Show(Cursor.Position);
		}

		private void btnDiag_Click(object sender, System.EventArgs e)
		{
			cmDiag.Show(Cursor.Position);
		}

		private void btnDelete_Click(object sender, System.EventArgs e)
		{
			// tsDelete_Click will run the common code with the context menu item
			tsDelete_Click(sender, e);
		}

		private void btnUpdate_Click(object sender, System.EventArgs e)
		{
			// The confirmation message appears only when the installer call returns true.
			if (CertInstaller.FixIntermediateCertsIfNotInstalled())
			{
				Utils.Inform("This computer has the latest root certificates installed.");
			}
		}

		private void btnAbout_Click(object sender, System.EventArgs e)
		{
			using (AboutForm about = new AboutForm())
			{
				about.ShowDialog();
			}
		}

		private void btnExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
