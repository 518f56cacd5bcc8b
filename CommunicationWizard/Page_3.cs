/*
 * Final summary page: it shows the port type and port chosen earlier and, on Finish, stores the
 * choice in the application configuration. When activated it reads the values the second page left
 * on the shared WizardManager and offers Back and Finish. Finish copies Port and MAC into
 * TelvoTor.AppConfig, skipping either one if it is null, and then saves the settings.
 */
using System.Windows.Forms;
using Ralnevan.Wizard.Base;
using CommunicationWizard.ConnectionWizard;
using System.ComponentModel;

namespace CommunicationWizard
{
	/// <summary>
	/// Summary description for Page_3.
	/// </summary>
	public class Page_3 : Ralnevan.Wizard.Base.ExternalWizardPage
	{
		private System.Windows.Forms.TextBox txtInfo;
		private System.Windows.Forms.Label lblSummary;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Page_3()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		private void Page_3_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
		{
			WizardManager wizardManager = (WizardManager)((Ralnevan.Wizard.Base.WizardPage)sender).WizardManager;
			SetWizardButtons(WizardButtons.Back | WizardButtons.Finish);
			// The text box is cleared first so that returning to this page after Back does not
			// append a second copy of the summary.
			txtInfo.Clear();
			txtInfo.AppendText(ConnectionWizardResources.PortType + wizardManager.PortType + "\r\n");
			txtInfo.AppendText(ConnectionWizardResources.Port + wizardManager.Port + "\r\n");
		}

		private void Page_3_WizardFinish(object sender, System.ComponentModel.CancelEventArgs e)
		{
			WizardManager wizardManager = (WizardManager)((Ralnevan.Wizard.Base.WizardPage)sender).WizardManager;
            // Only non-null values overwrite the stored configuration; an empty string still
            // counts as a value and is written.
            if (wizardManager.Port != null)
				TelvoTor.AppConfig.GetInstance().Port = wizardManager.Port;
			if (wizardManager.MAC != null)
				TelvoTor.AppConfig.GetInstance().MAC = wizardManager.MAC;
			TelvoTor.AppConfig.GetInstance().SaveSettings();
        }

		private void Page_3_WizardBack(object sender, Ralnevan.Wizard.Base.WizardPageEventArgs e)
		{
			WizardManager wizardManager = (WizardManager)((Ralnevan.Wizard.Base.WizardPage)sender).WizardManager;
			// When USB is false, NewPage is left unchanged by this handler.
			if (wizardManager.USB)
                e.NewPage = typeof(Page_2USB).Name;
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

        #region Windows Form Designer generated code
        /// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Page_3));
            this.txtInfo = new System.Windows.Forms.TextBox();
            this.lblSummary = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // txtInfo
            // 
            resources.ApplyResources(this.txtInfo, "txtInfo");
            this.txtInfo.Name = "txtInfo";
            this.txtInfo.ReadOnly = true;
            // 
            // lblSummary
            // 
            resources.ApplyResources(this.lblSummary, "lblSummary");
            this.lblSummary.Name = "lblSummary";
            // 
            // Page_3
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtInfo);
            this.Controls.Add(this.lblSummary);
            this.Name = "Page_3";
            this.SidebarImage = global::CommunicationWizard.Properties.Resources.Snap1;
            this.WizardBack += new Ralnevan.Wizard.Base.WizardPageEventHandler(this.Page_3_WizardBack);
            this.WizardFinish += new System.ComponentModel.CancelEventHandler(this.Page_3_WizardFinish);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.Page_3_SetActive);
            this.Controls.SetChildIndex(this.lblSummary, 0);
            this.Controls.SetChildIndex(this.txtInfo, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
	}
}
