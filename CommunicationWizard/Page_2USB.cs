/*
 * Second wizard page on the USB path: it lists the serial port names the system reports and lets
 * the user choose one. Both page activation and the Refresh button rebuild the list through
 * UpdatePrinterList. During the rebuild the Refresh button is disabled and a searching indicator
 * is shown, and Next is enabled only if at least one port was found. On Next, the port type, the
 * chosen port name and the USB flag are written to the shared WizardManager for Page_3 to read,
 * and the wizard moves to Page_3.
 */
using System;
using System.Windows.Forms;
using Ralnevan.Wizard.Base;
using CommunicationWizard.ConnectionWizard;
using Ralnevan.Communication.Ports;
using System.ComponentModel;

namespace CommunicationWizard
{
	/// <summary>
	/// Summary description for Page_2USB.
	/// </summary>
	public class Page_2USB : Ralnevan.Wizard.Base.InternalWizardPage
	{
		private System.Windows.Forms.ComboBox cmbAvailablePorts;
		private System.Windows.Forms.Label lblPort;
		private System.Windows.Forms.Label lblInfo;
		private System.Windows.Forms.Button btnRefresh;
		private System.Windows.Forms.Label lblSearching;
        private System.Windows.Forms.PictureBox picSearchAnim;   
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Page_2USB()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			Banner.Title = ConnectionWizardResources.Page2_Title;
			Banner.Subtitle = ConnectionWizardResources.Page2_Subtitle;
		}

		private void Page_2USB_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
		{
            // Back and Next are enabled before the scan; UpdatePrinterList narrows this to Back
            // alone if no port is found.
            SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
			UpdatePrinterList();
            
		}

		private void UpdatePrinterList()
		{
			btnRefresh.Enabled = false;
			picSearchAnim.Visible = true;
			lblSearching.Visible = true;
			cmbAvailablePorts.Items.Clear();
			
			string[] theseComPorts = SerialPort.GetPortNames();
			// With no ports the indicator is hidden before the modal message, and Next is disabled
			// so the wizard cannot continue without a port.
			if (theseComPorts.Length == 0)
			{
				picSearchAnim.Visible = false;
				lblSearching.Visible = false;
                MessageBox.Show(this, ConnectionWizardResources.NoPrinterWasFoundPleaseMakeSureThatThePrinterIsConnectedAndPoweredOnClickRefreshToSearchAgain, ConnectionWizardResources.NoPrinterFound, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                SetWizardButtons(WizardButtons.Back);
			}
			else
				SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
			foreach(string cp in theseComPorts) 
			{
				cmbAvailablePorts.Items.Add(cp);
			}
			// The combo box is DropDownList style and accepts no free text, so preselecting the
			// first port ensures cmbAvailablePorts.Text holds a real port name when Next is
			// pressed.
			if (cmbAvailablePorts.Items.Count > 0)
				cmbAvailablePorts.SelectedIndex = 0;
			btnRefresh.Enabled = true;
			picSearchAnim.Visible = false;
			lblSearching.Visible = false;
		}

		private void btnRefresh_Click(object sender, System.EventArgs e)
		{
			UpdatePrinterList();
		}

		private void Page_2USB_WizardNext(object sender, Ralnevan.Wizard.Base.WizardPageEventArgs e)
		{
			WizardManager wizardManager = (WizardManager)((Ralnevan.Wizard.Base.WizardPage)sender).WizardManager;
			wizardManager.PortType = ConnectionWizardResources.PortType_USB;
			// Text is the selected item's port name, for example "COM3".
			wizardManager.Port = cmbAvailablePorts.Text;
			wizardManager.USB = true;
			e.NewPage = typeof(Page_3).Name;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Page_2USB));
            this.cmbAvailablePorts = new System.Windows.Forms.ComboBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.lblInfo = new System.Windows.Forms.Label();
            this.lblSearching = new System.Windows.Forms.Label();
            this.picSearchAnim = new System.Windows.Forms.PictureBox();
            this.btnRefresh = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.picSearchAnim)).BeginInit();
            this.SuspendLayout();
            // 
            // Banner
            // 
            resources.ApplyResources(this.Banner, "Banner");
            this.Banner.Name = "Banner";
            // 
            // cmbAvailablePorts
            // 
            resources.ApplyResources(this.cmbAvailablePorts, "cmbAvailablePorts");
            this.cmbAvailablePorts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbAvailablePorts.FormattingEnabled = true;
            this.cmbAvailablePorts.Name = "cmbAvailablePorts";
            // 
            // lblPort
            // 
            resources.ApplyResources(this.lblPort, "lblPort");
            this.lblPort.Name = "lblPort";
            // 
            // lblInfo
            // 
            resources.ApplyResources(this.lblInfo, "lblInfo");
            this.lblInfo.Name = "lblInfo";
            // 
            // lblSearching
            // 
            resources.ApplyResources(this.lblSearching, "lblSearching");
            this.lblSearching.ForeColor = System.Drawing.Color.Gray;
            this.lblSearching.Name = "lblSearching";
            // 
            // picSearchAnim
            // 
            resources.ApplyResources(this.picSearchAnim, "picSearchAnim");
            this.picSearchAnim.Image = global::CommunicationWizard.Properties.Resources.status_anim;
            this.picSearchAnim.Name = "picSearchAnim";
            this.picSearchAnim.TabStop = false;
            // 
            // btnRefresh
            // 
            resources.ApplyResources(this.btnRefresh, "btnRefresh");
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // Page_2USB
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblSearching);
            this.Controls.Add(this.picSearchAnim);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.cmbAvailablePorts);
            this.Name = "Page_2USB";
            this.WizardNext += new Ralnevan.Wizard.Base.WizardPageEventHandler(this.Page_2USB_WizardNext);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.Page_2USB_SetActive);
            this.Controls.SetChildIndex(this.cmbAvailablePorts, 0);
            this.Controls.SetChildIndex(this.btnRefresh, 0);
            this.Controls.SetChildIndex(this.lblInfo, 0);
            this.Controls.SetChildIndex(this.lblPort, 0);
            this.Controls.SetChildIndex(this.Banner, 0);
            this.Controls.SetChildIndex(this.picSearchAnim, 0);
            this.Controls.SetChildIndex(this.lblSearching, 0);
            ((System.ComponentModel.ISupportInitialize)(this.picSearchAnim)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
