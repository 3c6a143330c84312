/*
 * A Windows Forms window that shows and controls three Windows services (PrintShop Server, Apache,
 * MySQL) and edits the server's thread and time-to-live settings through a Configuration object.
 * Each service object is paired with a cached last-seen status; a 250 ms timer compares live and
 * cached status and calls update() on any difference, and update() then redraws labels, buttons
 * and setting boxes. The m_updating flag is raised while update() writes the boxes, so their
 * change and validation handlers ignore those writes. Edits enable Save and Reset; save() parses,
 * hands the values to the configuration and persists them only if every value is accepted.
 */
namespace PrintShopServer {
	using System;
	using System.ComponentModel;
	using System.Net.Cache;
	using System.Net.NetworkInformation;
	using System.ServiceProcess;
	using System.Text;
	using System.Configuration;
	using System.Windows.Forms;
	using System.Management;
	using Microsoft.Win32;
	using Microsoft.Win32.SafeHandles;
	using PrintShopServer.Monitoring;

	public class Main : Form {

		/// <summary>
		/// Each service object is paired with the status last read from it; update() refreshes the
		/// pair and refreshStatistics() compares them, so the cache starts at Stopped until the
		/// first update().
		/// </summary>
		protected Service.PssService m_pssService = new Service.PssService();

		protected ServiceControllerStatus m_pssServiceStatus = ServiceControllerStatus.Stopped;

		protected Service.ApacheService m_apacheService = new Service.ApacheService();

		protected ServiceControllerStatus m_apacheServiceStatus = ServiceControllerStatus.Stopped;

		protected Service.MySqlService m_mySqlService = new Service.MySqlService();

		protected ServiceControllerStatus m_mySqlServiceStatus = ServiceControllerStatus.Stopped;

		/// <summary>
		/// Holds the settings shown in the four boxes; btnDefaults_Click replaces this instance.
		/// </summary>
		protected Configuration m_configuration = new Configuration();

		/// <summary>
		/// Polls every 250 ms; its Elapsed handler only calls update() when a live status differs
		/// from the cached one.
		/// </summary>
		protected System.Timers.Timer m_statisticsTimer = new System.Timers.Timer(250);

		protected EventLogManager m_eventLogManager = new EventLogManager();
		System.Windows.Forms.Label lblPssStatus;
		System.Windows.Forms.Label lblPssStatusCaption;
		System.Windows.Forms.GroupBox grpServices;
		System.Windows.Forms.Button btnPssStartStop;
		System.Windows.Forms.GroupBox grpSettings;
		System.Windows.Forms.Label lblThreadCountMin;
		System.Windows.Forms.TextBox txtDocumentTTL;
		System.Windows.Forms.TextBox txtThreadCountMin;
		System.Windows.Forms.Label lblDocumentTTL;
		System.Windows.Forms.Button btnDefaults;
		System.Windows.Forms.TextBox txtThreadTTL;
		System.Windows.Forms.TextBox txtThreadCountMax;
		System.Windows.Forms.Label lblThreadTTL;
		System.Windows.Forms.Label lblThreadCountMax;
		System.Windows.Forms.Button btnSave;
		System.Windows.Forms.Button btnReset;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnApacheStartStop;
		private System.Windows.Forms.Label lblApacheStatusCaption;
		private System.Windows.Forms.Label lblApacheStatus;
		private System.Windows.Forms.Button btnMySqlStartStop;
		private System.Windows.Forms.Label lblMySqlStatusCaption;
		private System.Windows.Forms.Label lblMySqlStatus;
		private System.Windows.Forms.GroupBox grpPssService;
		private System.Windows.Forms.Label lblUserName;
		private System.Windows.Forms.Button btnServices;
		private System.Windows.Forms.Label lblUID;
		/// <summary>
		/// True only while update() writes the controls; General_TextChanged and the Validating
		/// handlers return at once while it is set.
		/// </summary>
		private bool m_updating;
		/// <summary>
		/// Created on the first updateUserName() call and kept, so later calls do not start a
		/// second timer.
		/// </summary>
		private System.Timers.Timer m_userNameTimer;
		private System.Windows.Forms.ErrorProvider errorProvider1;

		/// <summary>
		/// The ErrorProvider is owned by components, but the two timers are not, so they are
		/// disposed here; m_userNameTimer is null if update() never ran.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			if (disposing) {
				m_statisticsTimer.Dispose();
				if (m_userNameTimer != null) m_userNameTimer.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Builds and wires the controls; the three Start buttons, Save and Reset begin disabled
		/// and are enabled later by update(), checkModified() or General_TextChanged.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
			this.grpServices = new System.Windows.Forms.GroupBox();
			this.btnMySqlStartStop = new System.Windows.Forms.Button();
			this.btnApacheStartStop = new System.Windows.Forms.Button();
			this.lblMySqlStatusCaption = new System.Windows.Forms.Label();
			this.lblApacheStatusCaption = new System.Windows.Forms.Label();
			this.lblMySqlStatus = new System.Windows.Forms.Label();
			this.btnPssStartStop = new System.Windows.Forms.Button();
			this.lblApacheStatus = new System.Windows.Forms.Label();
			this.lblPssStatusCaption = new System.Windows.Forms.Label();
			this.lblPssStatus = new System.Windows.Forms.Label();
			this.grpSettings = new System.Windows.Forms.GroupBox();
			this.txtThreadTTL = new System.Windows.Forms.TextBox();
			this.txtThreadCountMax = new System.Windows.Forms.TextBox();
			this.btnDefaults = new System.Windows.Forms.Button();
			this.txtDocumentTTL = new System.Windows.Forms.TextBox();
			this.txtThreadCountMin = new System.Windows.Forms.TextBox();
			this.lblDocumentTTL = new System.Windows.Forms.Label();
			this.lblThreadTTL = new System.Windows.Forms.Label();
			this.lblThreadCountMax = new System.Windows.Forms.Label();
			this.lblThreadCountMin = new System.Windows.Forms.Label();
			this.btnSave = new System.Windows.Forms.Button();
			this.btnReset = new System.Windows.Forms.Button();
			this.grpPssService = new System.Windows.Forms.GroupBox();
			this.lblUID = new System.Windows.Forms.Label();
			this.lblUserName = new System.Windows.Forms.Label();
			this.btnServices = new System.Windows.Forms.Button();
			this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
			this.grpServices.SuspendLayout();
			this.grpSettings.SuspendLayout();
			this.grpPssService.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
			this.SuspendLayout();
			// 
			// grpServices
			// 
			this.grpServices.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
						| System.Windows.Forms.AnchorStyles.Right)));
			this.grpServices.Controls.Add(this.btnMySqlStartStop);
			this.grpServices.Controls.Add(this.btnApacheStartStop);
			this.grpServices.Controls.Add(this.lblMySqlStatusCaption);
			this.grpServices.Controls.Add(this.lblApacheStatusCaption);
			this.grpServices.Controls.Add(this.lblMySqlStatus);
			this.grpServices.Controls.Add(this.btnPssStartStop);
			this.grpServices.Controls.Add(this.lblApacheStatus);
			this.grpServices.Controls.Add(this.lblPssStatusCaption);
			this.grpServices.Controls.Add(this.lblPssStatus);
			this.grpServices.Location = new System.Drawing.Point(12, 12);
			this.grpServices.Name = "grpServices";
			this.grpServices.Size = new System.Drawing.Size(461, 104);
			this.grpServices.TabIndex = 0;
			this.grpServices.TabStop = false;
			this.grpServices.Text = "Services";
			// 
			// btnMySqlStartStop
			// 
			this.btnMySqlStartStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnMySqlStartStop.Enabled = false;
			this.btnMySqlStartStop.Location = new System.Drawing.Point(378, 72);
			this.btnMySqlStartStop.Name = "btnMySqlStartStop";
			this.btnMySqlStartStop.Size = new System.Drawing.Size(75, 23);
			this.btnMySqlStartStop.TabIndex = 1;
			this.btnMySqlStartStop.Text = "Start";
			this.btnMySqlStartStop.UseVisualStyleBackColor = true;
			this.btnMySqlStartStop.Click += new System.EventHandler(this.btnMySqlStart_Click);
			// 
			// btnApacheStartStop
			// 
			this.btnApacheStartStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnApacheStartStop.Enabled = false;
			this.btnApacheStartStop.Location = new System.Drawing.Point(378, 43);
			this.btnApacheStartStop.Name = "btnApacheStartStop";
			this.btnApacheStartStop.Size = new System.Drawing.Size(75, 23);
			this.btnApacheStartStop.TabIndex = 1;
			this.btnApacheStartStop.Text = "Start";
			this.btnApacheStartStop.UseVisualStyleBackColor = true;
			this.btnApacheStartStop.Click += new System.EventHandler(this.btnApacheStart_Click);
			// 
			// lblMySqlStatusCaption
			// 
			this.lblMySqlStatusCaption.AutoSize = true;
			this.lblMySqlStatusCaption.Location = new System.Drawing.Point(6, 77);
			this.lblMySqlStatusCaption.Name = "lblMySqlStatusCaption";
			this.lblMySqlStatusCaption.Size = new System.Drawing.Size(78, 13);
			this.lblMySqlStatusCaption.TabIndex = 0;
			this.lblMySqlStatusCaption.Text = "MySQL Status:";
			// 
			// lblApacheStatusCaption
			// 
			this.lblApacheStatusCaption.AutoSize = true;
			this.lblApacheStatusCaption.Location = new System.Drawing.Point(6, 48);
			this.lblApacheStatusCaption.Name = "lblApacheStatusCaption";
			this.lblApacheStatusCaption.Size = new System.Drawing.Size(80, 13);
			this.lblApacheStatusCaption.TabIndex = 0;
			this.lblApacheStatusCaption.Text = "Apache Status:";
			// 
			// lblMySqlStatus
			// 
			this.lblMySqlStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
						| System.Windows.Forms.AnchorStyles.Right)));
			this.lblMySqlStatus.ForeColor = System.Drawing.Color.Navy;
			this.lblMySqlStatus.Location = new System.Drawing.Point(179, 77);
			this.lblMySqlStatus.Name = "lblMySqlStatus";
			this.lblMySqlStatus.Size = new System.Drawing.Size(193, 13);
			this.lblMySqlStatus.TabIndex = 1;
			this.lblMySqlStatus.Text = "None";
			// 
			// btnPssStartStop
			// 
			this.btnPssStartStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnPssStartStop.Enabled = false;
			this.btnPssStartStop.Location = new System.Drawing.Point(378, 14);
			this.btnPssStartStop.Name = "btnPssStartStop";
			this.btnPssStartStop.Size = new System.Drawing.Size(75, 23);
			this.btnPssStartStop.TabIndex = 1;
			this.btnPssStartStop.Text = "Start";
			this.btnPssStartStop.UseVisualStyleBackColor = true;
			this.btnPssStartStop.Click += new System.EventHandler(this.btnPssStart_Click);
			// 
			// lblApacheStatus
			// 
			this.lblApacheStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
						| System.Windows.Forms.AnchorStyles.Right)));
			this.lblApacheStatus.ForeColor = System.Drawing.Color.Navy;
			this.lblApacheStatus.Location = new System.Drawing.Point(179, 48);
			this.lblApacheStatus.Name = "lblApacheStatus";
			this.lblApacheStatus.Size = new System.Drawing.Size(193, 13);
			this.lblApacheStatus.TabIndex = 1;
			this.lblApacheStatus.Text = "None";
			// 
			// lblPssStatusCaption
			// 
			this.lblPssStatusCaption.AutoSize = true;
			this.lblPssStatusCaption.Location = new System.Drawing.Point(6, 19);
			this.lblPssStatusCaption.Name = "lblPssStatusCaption";
			this.lblPssStatusCaption.Size = new System.Drawing.Size(123, 13);
			this.lblPssStatusCaption.TabIndex = 0;
			this.lblPssStatusCaption.Text = "PrintShop Server Status:";
			// 
			// lblPssStatus
			// 
			this.lblPssStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
						| System.Windows.Forms.AnchorStyles.Right)));
			this.lblPssStatus.ForeColor = System.Drawing.Color.Navy;
			this.lblPssStatus.Location = new System.Drawing.Point(179, 19);
			this.lblPssStatus.Name = "lblPssStatus";
			this.lblPssStatus.Size = new System.Drawing.Size(193, 13);
			this.lblPssStatus.TabIndex = 1;
			this.lblPssStatus.Text = "None";
			// 
			// grpSettings
			// 
			this.grpSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
						| System.Windows.Forms.AnchorStyles.Right)));
			this.grpSettings.Controls.Add(this.txtThreadTTL);
			this.grpSettings.Controls.Add(this.txtThreadCountMax);
			this.grpSettings.Controls.Add(this.btnDefaults);
			this.grpSettings.Controls.Add(this.txtDocumentTTL);
			this.grpSettings.Controls.Add(this.txtThreadCountMin);
			this.grpSettings.Controls.Add(this.lblDocumentTTL);
			this.grpSettings.Controls.Add(this.lblThreadTTL);
			this.grpSettings.Controls.Add(this.lblThreadCountMax);
			this.grpSettings.Controls.Add(this.lblThreadCountMin);
			this.grpSettings.Location = new System.Drawing.Point(12, 195);
			this.grpSettings.Name = "grpSettings";
			this.grpSettings.Size = new System.Drawing.Size(461, 155);
			this.grpSettings.TabIndex = 1;
			this.grpSettings.TabStop = false;
			this.grpSettings.Text = "Settings";
			// 
			// txtThreadTTL
			// 
			this.txtThreadTTL.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.txtThreadTTL.Location = new System.Drawing.Point(332, 68);
			this.txtThreadTTL.Name = "txtThreadTTL";
			this.txtThreadTTL.Size = new System.Drawing.Size(100, 20);
			this.txtThreadTTL.TabIndex = 2;
			this.txtThreadTTL.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.txtThreadTTL.TextChanged += new System.EventHandler(this.General_TextChanged);
			this.txtThreadTTL.Validating += new System.ComponentModel.CancelEventHandler(this.txtThreadTTL_Validating);
			// 
			// txtThreadCountMax
			// 
			this.txtThreadCountMax.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.txtThreadCountMax.Location = new System.Drawing.Point(332, 42);
			this.txtThreadCountMax.Name = "txtThreadCountMax";
			this.txtThreadCountMax.Size = new System.Drawing.Size(100, 20);
			this.txtThreadCountMax.TabIndex = 1;
			this.txtThreadCountMax.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.txtThreadCountMax.TextChanged += new System.EventHandler(this.General_TextChanged);
			this.txtThreadCountMax.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtThreadCountMax_KeyDown);
			this.txtThreadCountMax.Validating += new System.ComponentModel.CancelEventHandler(this.txtThreadCountMax_Validating);
			// 
			// btnDefaults
			// 
			this.btnDefaults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnDefaults.Location = new System.Drawing.Point(290, 122);
			this.btnDefaults.Name = "btnDefaults";
			this.btnDefaults.Size = new System.Drawing.Size(165, 23);
			this.btnDefaults.TabIndex = 1000;
			this.btnDefaults.TabStop = false;
			this.btnDefaults.Text = "Defaults";
			this.btnDefaults.UseVisualStyleBackColor = true;
			this.btnDefaults.Click += new System.EventHandler(this.btnDefaults_Click);
			// 
			// txtDocumentTTL
			// 
			this.txtDocumentTTL.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.txtDocumentTTL.Location = new System.Drawing.Point(332, 94);
			this.txtDocumentTTL.Name = "txtDocumentTTL";
			this.txtDocumentTTL.Size = new System.Drawing.Size(100, 20);
			this.txtDocumentTTL.TabIndex = 3;
			this.txtDocumentTTL.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.txtDocumentTTL.TextChanged += new System.EventHandler(this.General_TextChanged);
			this.txtDocumentTTL.Validating += new System.ComponentModel.CancelEventHandler(this.txtDocumentTTL_Validating);
			// 
			// txtThreadCountMin
			// 
			this.txtThreadCountMin.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.txtThreadCountMin.Location = new System.Drawing.Point(332, 16);
			this.txtThreadCountMin.Name = "txtThreadCountMin";
			this.txtThreadCountMin.Size = new System.Drawing.Size(100, 20);
			this.txtThreadCountMin.TabIndex = 0;
			this.txtThreadCountMin.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.txtThreadCountMin.TextChanged += new System.EventHandler(this.General_TextChanged);
			this.txtThreadCountMin.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtThreadCountMin_KeyDown);
			this.txtThreadCountMin.Validating += new System.ComponentModel.CancelEventHandler(this.txtThreadCountMin_Validating);
			// 
			// lblDocumentTTL
			// 
			this.lblDocumentTTL.AutoSize = true;
			this.lblDocumentTTL.Location = new System.Drawing.Point(8, 99);
			this.lblDocumentTTL.Name = "lblDocumentTTL";
			this.lblDocumentTTL.Size = new System.Drawing.Size(224, 13);
			this.lblDocumentTTL.TabIndex = 4;
			this.lblDocumentTTL.Text = "Document Time-To-Live (seconds, -1=infinite):";
			// 
			// lblThreadTTL
			// 
			this.lblThreadTTL.AutoSize = true;
			this.lblThreadTTL.Location = new System.Drawing.Point(8, 73);
			this.lblThreadTTL.Name = "lblThreadTTL";
			this.lblThreadTTL.Size = new System.Drawing.Size(210, 13);
			this.lblThreadTTL.TabIndex = 4;
			this.lblThreadTTL.Text = "Redundant Thread Time-to-Live (seconds):";
			// 
			// lblThreadCountMax
			// 
			this.lblThreadCountMax.AutoSize = true;
			this.lblThreadCountMax.Location = new System.Drawing.Point(8, 47);
			this.lblThreadCountMax.Name = "lblThreadCountMax";
			this.lblThreadCountMax.Size = new System.Drawing.Size(213, 13);
			this.lblThreadCountMax.TabIndex = 4;
			this.lblThreadCountMax.Text = "Maximum number of PrintShop Mail threads:";
			// 
			// lblThreadCountMin
			// 
			this.lblThreadCountMin.AutoSize = true;
			this.lblThreadCountMin.Location = new System.Drawing.Point(8, 21);
			this.lblThreadCountMin.Name = "lblThreadCountMin";
			this.lblThreadCountMin.Size = new System.Drawing.Size(204, 13);
			this.lblThreadCountMin.TabIndex = 4;
			this.lblThreadCountMin.Text = "Minimal number of PrintShop Mail threads:";
			// 
			// btnSave
			// 
			this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSave.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnSave.Enabled = false;
			this.btnSave.Location = new System.Drawing.Point(391, 362);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(81, 23);
			this.btnSave.TabIndex = 3;
			this.btnSave.Text = "Save";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// btnReset
			// 
			this.btnReset.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnReset.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnReset.Enabled = false;
			this.btnReset.Location = new System.Drawing.Point(302, 362);
			this.btnReset.Name = "btnReset";
			this.btnReset.Size = new System.Drawing.Size(81, 23);
			this.btnReset.TabIndex = 4;
			this.btnReset.Text = "Reset";
			this.btnReset.UseVisualStyleBackColor = true;
			this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
			// 
			// grpPssService
			// 
			this.grpPssService.Controls.Add(this.lblUID);
			this.grpPssService.Controls.Add(this.lblUserName);
			this.grpPssService.Controls.Add(this.btnServices);
			this.grpPssService.Location = new System.Drawing.Point(12, 122);
			this.grpPssService.Name = "grpPssService";
			this.grpPssService.Size = new System.Drawing.Size(461, 67);
			this.grpPssService.TabIndex = 6;
			this.grpPssService.TabStop = false;
			this.grpPssService.Text = "PrintShop Server Service";
			// 
			// lblUID
			// 
			this.lblUID.ForeColor = System.Drawing.Color.Navy;
			this.lblUID.Location = new System.Drawing.Point(128, 21);
			this.lblUID.Name = "lblUID";
			this.lblUID.Size = new System.Drawing.Size(307, 13);
			this.lblUID.TabIndex = 6;
			// 
			// lblUserName
			// 
			this.lblUserName.AutoSize = true;
			this.lblUserName.Location = new System.Drawing.Point(6, 21);
			this.lblUserName.Name = "lblUserName";
			this.lblUserName.Size = new System.Drawing.Size(61, 13);
			this.lblUserName.TabIndex = 5;
			this.lblUserName.Text = "User name:";
			// 
			// btnServices
			// 
			this.btnServices.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnServices.Location = new System.Drawing.Point(332, 38);
			this.btnServices.Name = "btnServices";
			this.btnServices.Size = new System.Drawing.Size(121, 23);
			this.btnServices.TabIndex = 4;
			this.btnServices.TabStop = false;
			this.btnServices.Text = "Services";
			this.btnServices.UseVisualStyleBackColor = true;
			this.btnServices.Click += new System.EventHandler(this.btnServices_Click);
			// 
			// errorProvider1
			// 
			this.errorProvider1.ContainerControl = this;
			// 
			// Main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(485, 398);
			this.Controls.Add(this.grpPssService);
			this.Controls.Add(this.btnReset);
			this.Controls.Add(this.btnSave);
			this.Controls.Add(this.grpSettings);
			this.Controls.Add(this.grpServices);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Main";
			this.Text = "PrintShop Server - Service Manager";
			this.Load += new System.EventHandler(this.Main_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
			this.grpServices.ResumeLayout(false);
			this.grpServices.PerformLayout();
			this.grpSettings.ResumeLayout(false);
			this.grpSettings.PerformLayout();
			this.grpPssService.ResumeLayout(false);
			this.grpPssService.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Only builds controls; services are connected and the timers started in Main_Load.
		/// </summary>
		public Main() {
			InitializeComponent();
		}

		#region Event Handling

		private void Main_Load(object sender, EventArgs e) {
			// Texts are localised first, so the button texts update() sets afterwards are the ones
			// that stay.
			LoadLanguage();

			m_statisticsTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_statisticsTimer_Elapsed);
			// The form's timers raise Elapsed on this form's thread, where their handlers write to
			// the controls; the statistics timer refreshes every status, connected or not.
			m_statisticsTimer.SynchronizingObject = this;
			m_statisticsTimer.Start();

			// The services' StatusChanged handlers still call update() from the services' poll
			// threads. Cross-thread checking is switched off for the whole process here so those
			// writes do not throw.
			Control.CheckForIllegalCrossThreadCalls = false;

			// A StatusChanged handler is attached only when Connect() returns true; a service that
			// does not connect is still watched through its Status by the 250 ms timer.
			if (m_pssService.Connect()) {
				m_pssService.StatusChanged += new Service.serviceBase.StatusEventHandler(m_pssService_StatusChanged);
			}

			if (m_apacheService.Connect()) {
				m_apacheService.StatusChanged += new Service.serviceBase.StatusEventHandler(m_apacheService_StatusChanged);
			}

			if (m_mySqlService.Connect()) {
				m_mySqlService.StatusChanged += new Service.serviceBase.StatusEventHandler(m_mySqlService_StatusChanged);
			}

			m_eventLogManager.EntryWritten += new System.Diagnostics.EntryWrittenEventHandler(m_eventLogManager_EntryWritten);

			// Fills labels, buttons and setting boxes, and through updateUserName() starts the
			// one-second account timer.
			update();
		}

		private void m_eventLogManager_EntryWritten(object sender, System.Diagnostics.EntryWrittenEventArgs e) {
			// Reacts only to entries whose InstanceId matches EventId.PSW_FirstRunRequired; every
			// other entry is ignored.
			if (e.Entry.InstanceId == (long)EventId.PSW_FirstRunRequired) {
				MessageBox.Show("Do a first run!!!!");
			}
		}

		private void m_statisticsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
			refreshStatistics();

		}

		/// <summary>
		/// Captions get a trailing colon appended to the resource text, and btnServices reuses the
		/// grpServices string.
		/// </summary>
		public void LoadLanguage() {
			Resources.LanguageManager resources = new PrintShopServer.Resources.LanguageManager(Resources.ResourceSource.Form_Main);

			this.Text										= resources.GetString("Title");

			grpServices.Text								= resources.GetString("grpServices");
			btnServices.Text								= resources.GetString("grpServices");

			lblPssStatusCaption.Text						= resources.GetString("lblPssStatusCaption") + ":";
			btnPssStartStop.Text							= resources.GetString("btnStart");

			lblApacheStatusCaption.Text						= resources.GetString("lblApacheStatusCaption") + ":";
			btnApacheStartStop.Text							= resources.GetString("btnStart");

			lblMySqlStatusCaption.Text						= resources.GetString("lblMySqlStatusCaption") + ":";
			btnMySqlStartStop.Text							= resources.GetString("btnStart");

			grpPssService.Text								= resources.GetString("grpPssService");
			lblUserName.Text								= resources.GetString("lblUserName") + ":";

			grpSettings.Text								= resources.GetString("grpSettings");

			lblThreadCountMin.Text							= resources.GetString("lblThreadCountMin") + ":";
			lblThreadCountMax.Text							= resources.GetString("lblThreadCountMax") + ":";
			lblThreadTTL.Text								= resources.GetString("lblThreadTTL") + ":";
			lblDocumentTTL.Text								= resources.GetString("lblDocumentTTL") + ":";

			btnDefaults.Text								= resources.GetString("btnDefaults");
			btnReset.Text									= resources.GetString("btnReset");
			btnSave.Text									= resources.GetString("btnSave");
		}

		private void m_pssService_StatusChanged(Service.serviceBase service, ServiceControllerStatus Status) {
			update();
		}

		private void m_apacheService_StatusChanged(Service.serviceBase service, ServiceControllerStatus Status) {
			update();
		}

		private void m_mySqlService_StatusChanged(Service.serviceBase service, ServiceControllerStatus Status) {
			update();
		}

		private void enterpriseTree_AfterSelect(object sender, TreeViewEventArgs e) {
			update();
		}

		/// <summary>
		/// Maps the seven ServiceControllerStatus values to resource strings; any other value gives
		/// an empty label.
		/// </summary>
		private string GetStatusString(ServiceControllerStatus status) {
			Resources.LanguageManager resources = new PrintShopServer.Resources.LanguageManager(Resources.ResourceSource.Form_Main);

			switch (status) {
				case ServiceControllerStatus.Stopped:
					return resources.GetString("StatusStopped");
				case ServiceControllerStatus.StartPending:
					return resources.GetString("StatusStartPending");
				case ServiceControllerStatus.StopPending:
					return resources.GetString("StatusStopPending");
				case ServiceControllerStatus.Running:
					return resources.GetString("StatusRunning");
				case ServiceControllerStatus.ContinuePending:
					return resources.GetString("StatusContinuePending");
				case ServiceControllerStatus.PausePending:
					return resources.GetString("StatusPausePending");
				case ServiceControllerStatus.Paused:
					return resources.GetString("StatusPaused");
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Statuses are re-read before m_updating is raised, and all three caches are refreshed
		/// together, so one call brings every label in line even when only one service changed.
		/// </summary>
		private void update() {
			Resources.LanguageManager resources = new PrintShopServer.Resources.LanguageManager(Resources.ResourceSource.Form_Main);

			if (m_pssService != null) m_pssServiceStatus = m_pssService.Status;
			if (m_apacheService != null) m_apacheServiceStatus = m_apacheService.Status;
			if (m_mySqlService != null) m_mySqlServiceStatus = m_mySqlService.Status;

			this.m_updating = true;

			this.lblPssStatus.Text = GetStatusString(this.m_pssServiceStatus);
			this.lblApacheStatus.Text = GetStatusString(this.m_apacheServiceStatus);
			this.lblMySqlStatus.Text = GetStatusString(this.m_mySqlServiceStatus);

			// Each button is disabled first and enabled only for Stopped or Running; in a pending
			// or paused state it stays disabled and keeps its previous text. Example: StartPending
			// leaves the button disabled; a later Running makes it "btnStop" and enables it.
			btnPssStartStop.Enabled = false;
			switch (m_pssServiceStatus) {
				case ServiceControllerStatus.Stopped:
					btnPssStartStop.Text = resources.GetString("btnStart");
					btnPssStartStop.Enabled = true;
					break;
				case ServiceControllerStatus.Running:
					btnPssStartStop.Text = resources.GetString("btnStop");
					btnPssStartStop.Enabled = true;
					break;
			}

			btnApacheStartStop.Enabled = false;
			switch (m_apacheServiceStatus) {
				case ServiceControllerStatus.Stopped:
					btnApacheStartStop.Text = resources.GetString("btnStart");
					btnApacheStartStop.Enabled = true;
					break;
				case ServiceControllerStatus.Running:
					btnApacheStartStop.Text = resources.GetString("btnStop");
					btnApacheStartStop.Enabled = true;
					break;
			}

			btnMySqlStartStop.Enabled = false;
			switch (m_mySqlServiceStatus) {
				case ServiceControllerStatus.Stopped:
					btnMySqlStartStop.Text = resources.GetString("btnStart");
					btnMySqlStartStop.Enabled = true;
					break;
				case ServiceControllerStatus.Running:
					btnMySqlStartStop.Text = resources.GetString("btnStop");
					btnMySqlStartStop.Enabled = true;
					break;
			}

			// The boxes are overwritten with the configuration's values while m_updating is set,
			// so the resulting TextChanged events do not enable Save and Reset.
			txtThreadCountMin.Text = m_configuration.GetThreadCountMin().ToString();
			txtThreadCountMax.Text = m_configuration.GetThreadCountMax().ToString();
			txtThreadTTL.Text = m_configuration.GetThreadTTL().ToString();
			txtDocumentTTL.Text = m_configuration.GetDocumentTTL().ToString();

			refreshStatistics();
			updateUserName();

			this.m_updating = false;
		}

		private void updateUserName() {
			// Looks up the Win32_Service entry through WMI by the service name from the global
			// resources; StartName is the account the service runs under.
			ManagementObject managementObject = new ManagementObject(string.Format("Win32_Service=\"{0}\"",
				PrintShopServer.Resources.RES_Global_NoTranslate.ServiceName));
			try {
				managementObject.Get();
				lblUID.Text = managementObject["StartName"].ToString();
			} catch {
				lblUID.Text = string.Empty;
			}
			managementObject.Dispose();

			if (m_userNameTimer == null) {
				m_userNameTimer = new System.Timers.Timer(1000);
				// SynchronizingObject makes Elapsed run on the form's thread, where the label is
				// written.
				m_userNameTimer.SynchronizingObject = this;
				m_userNameTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_userNameTimer_Elapsed);
				m_userNameTimer.AutoReset = true;
				m_userNameTimer.Start();
			}
		}

		private void m_userNameTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
			updateUserName();
		}

		private void btnPssStart_Click(object sender, EventArgs e) {
			// The choice uses the cached status: Running means stop, anything else means start.
			// DoEvents lets the disabled button repaint before the service call; update()
			// re-enables it once the status becomes Stopped or Running.
			if (m_pssServiceStatus == ServiceControllerStatus.Running) {
				btnPssStartStop.Enabled = false;
				Application.DoEvents();
				m_pssService.Stop();
			} else {
				btnPssStartStop.Enabled = false;
				Application.DoEvents();
				m_pssService.Start();
			}
		}

		private void btnApacheStart_Click(object sender, EventArgs e) {
			if (m_apacheServiceStatus == ServiceControllerStatus.Running) {
				btnApacheStartStop.Enabled = false;
				Application.DoEvents();
				m_apacheService.Stop();
			} else {
				btnApacheStartStop.Enabled = false;
				Application.DoEvents();
				m_apacheService.Start();
			}
		}

		private void btnMySqlStart_Click(object sender, EventArgs e) {
			if (m_mySqlServiceStatus == ServiceControllerStatus.Running) {
				btnMySqlStartStop.Enabled = false;
				Application.DoEvents();
				m_mySqlService.Stop();
			} else {
				btnMySqlStartStop.Enabled = false;
				Application.DoEvents();
				m_mySqlService.Start();
			}
		}

		private void btnDefaults_Click(object sender, EventArgs e) {
			DialogResult result = MessageBox.Show(
				this,
				Resources.LanguageManager.GetString(Resources.ResourceSource.Messages, "RestoreDefaultSettings"),
				this.Text,
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question);

			if (result == DialogResult.Yes) {
				// After ResetDefaults a new Configuration replaces the old instance, and update()
				// writes its values into the boxes; checkModified then runs whether the answer was
				// Yes or No.
				m_configuration.ResetDefaults();
				m_configuration = new Configuration();
				update();
			}

			checkModified();
		}

		/// <summary>
		/// Skipped during update(); if checkModified throws, cancelling Validating keeps focus in
		/// the box.
		/// </summary>
		private void txtThreadCountMin_Validating(object sender, System.ComponentModel.CancelEventArgs e) {
			if (m_updating) return;

			try {
				checkModified();
			} catch {
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Escape puts the stored value back into the box and marks the key as handled.
		/// </summary>
		private void txtThreadCountMin_KeyDown(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Escape) {
				txtThreadCountMin.Text = m_configuration.GetThreadCountMin().ToString();
				e.Handled = true;
			}
		}

		private void txtThreadCountMax_Validating(object sender, System.ComponentModel.CancelEventArgs e) {
			if (m_updating) return;

			try {
				checkModified();
			} catch {
				e.Cancel = true;
			}
		}
		private void txtThreadCountMax_KeyDown(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Escape) {
				txtThreadCountMax.Text = m_configuration.GetThreadCountMax().ToString();
				e.Handled = true;
			}
		}

		private void txtThreadTTL_Validating(object sender, CancelEventArgs e) {
			if (m_updating) return;

			try {
				checkModified();
			} catch {
				e.Cancel = true;
			}
		}

		private void txtDocumentTTL_Validating(object sender, CancelEventArgs e) {
			if (m_updating) return;

			try {
				checkModified();
			} catch {
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Enables Save and Reset while the boxes or the configuration hold changes that are not
		/// stored. A value that is no whole number is shown by save(), not here, so Reset and
		/// Defaults still put the stored values back.
		/// </summary>
		private void checkModified() {
			// Compares the box texts with the stored values as strings. Example: stored minimum 2
			// and box "3" gives modified true; box "2" again with Modified false gives false.
			bool modified = m_configuration.Modified
				|| txtThreadCountMin.Text != m_configuration.GetThreadCountMin().ToString()
				|| txtThreadCountMax.Text != m_configuration.GetThreadCountMax().ToString()
				|| txtThreadTTL.Text != m_configuration.GetThreadTTL().ToString()
				|| txtDocumentTTL.Text != m_configuration.GetDocumentTTL().ToString();
			btnSave.Enabled = modified;
			btnReset.Enabled = modified;
		}

		private void btnReset_Click(object sender, EventArgs e) {
			// update() rewrites the boxes with m_updating set, so its TextChanged events do not
			// enable Save and Reset again.
			m_configuration.Reset();
			checkModified();
			update();
		}

		private void btnSave_Click(object sender, EventArgs e) {
			save();
		}

		/// <summary>
		/// Asks only when the boxes or the configuration hold unsaved changes (checkModified).
		/// Cancel keeps the form open, and so does Yes when save() rejects a value. No closes the
		/// form without saving.
		/// </summary>
		private void Main_FormClosing(object sender, FormClosingEventArgs e) {
			// Recomputed here because General_TextChanged enables Save on any edit without
			// comparing values.
			checkModified();
			if (btnSave.Enabled) {
				DialogResult result = MessageBox.Show(
					this,
					Resources.LanguageManager.GetString(Resources.ResourceSource.Form_Main, "saveChanges"),
					this.Text,
					MessageBoxButtons.YesNoCancel,
					MessageBoxIcon.Question,
					MessageBoxDefaultButton.Button1);

				if (result == DialogResult.Cancel) {
					e.Cancel = true;
					return;
				} else if (result == DialogResult.Yes) {
					if (!save()) {
						e.Cancel = true;
						return;
					}
				}
			}

		}

		/// <summary>
		/// Accepts any text int.TryParse reads as an int, negatives included; "-1" passes, while
		/// "12a" or an empty box puts the localised message next to the control.
		/// </summary>
		private bool checkInt(Control control) {
			int tempValue = 0;
			if (int.TryParse(control.Text, out tempValue)) return true;

			errorProvider1.SetError(control, new Resources.LanguageManager(Resources.ResourceSource.Messages).GetString("InvalidIntegerValue"));
			return false;
		}

		/// <summary>
		/// The configuration setters return null on success or an Exception whose message is shown
		/// next to the given control.
		/// </summary>
		private bool checkResult(Control control, Exception exception) {
			if (exception == null) return true;

			errorProvider1.SetError(control, exception.Message);
			return false;
		}

		private bool save() {
			// Clears error marks left by an earlier attempt before new ones are set.
			errorProvider1.Clear();
			// isValid holds true while every value so far has been parsed and accepted; save()
			// persists only when it is still true at the end. The && chain stops at the first
			// rejected field, so later fields are then neither parsed nor handed to the
			// configuration.
			bool isValid = true;

			if (checkInt(txtThreadCountMin) && checkInt(txtThreadCountMax)) {
				// Minimum and maximum are passed together so the configuration can check them
				// against each other; a rejection is shown at the minimum box. Example: "abc" in
				// the minimum box skips the call and sets isValid false.
				isValid = checkResult(txtThreadCountMin, m_configuration.SetThreadCountMinMax(int.Parse(txtThreadCountMin.Text), int.Parse(txtThreadCountMax.Text)));
			} else isValid = false;

			isValid = isValid && checkInt(txtThreadTTL) && checkResult(txtThreadTTL, m_configuration.SetThreadTTL(int.Parse(txtThreadTTL.Text)));
			isValid = isValid && checkInt(txtDocumentTTL) && checkResult(txtDocumentTTL, m_configuration.SetDocumentTTL(int.Parse(txtDocumentTTL.Text)));

			// Save is disabled even when a value was rejected; the next edit enables it again
			// through General_TextChanged.
			btnSave.Enabled = false;

			if (!isValid) return false;

			// Runs only when every value was accepted; checkModified then clears Save and Reset
			// and update() reloads the stored values.
			m_configuration.Save();
			checkModified();
			update();

			return true;
		}

		/// <summary>
		/// Enables both buttons on any edit without comparing; checkModified does the exact
		/// comparison when a box is validated or the form closes.
		/// </summary>
		private void General_TextChanged(object sender, EventArgs e) {
			if (m_updating) return;
			btnReset.Enabled = true; 
			btnSave.Enabled = true; 
		}

		/// <summary>
		/// Stops at the first mismatch, since update() re-reads all three statuses. Example: Apache
		/// cached Stopped and now Running calls update(), the cache becomes Running, and the next
		/// tick finds no difference.
		/// </summary>
		private void refreshStatistics() {
			if (m_pssService != null && m_pssService.Status != m_pssServiceStatus) {
				update();
				return;
			}

			if (m_apacheService != null && m_apacheService.Status != m_apacheServiceStatus) {
				update();
				return;
			}

			if (m_mySqlService != null && m_mySqlService.Status != m_mySqlServiceStatus) {
				update();
				return;
			}
		}

		private void btnServices_Click(object sender, EventArgs e) {
			// Opens the Windows Services console through mmc.
			System.Diagnostics.Process.Start("mmc", "services.msc /s");
		}

		#endregion

	}
}
