/*
 * First page of the connection wizard: the user picks USB or LAN, and the wizard then moves to the
 * matching second page. When this page becomes active only Next is offered, so the user can
 * neither go back nor finish here. Pressing Next sends the wizard to the page that matches the
 * selected radio button.
 */
using System;
using System.Windows.Forms;
using Ralnevan.Wizard.Base;
using CommunicationWizard.ConnectionWizard;
using System.ComponentModel;

namespace CommunicationWizard
{
	/// <summary>
	/// Summary description for Page_1.
	/// </summary>
	public class Page_1 : Ralnevan.Wizard.Base.InternalWizardPage
	{
		private System.Windows.Forms.RadioButton radioUSB;
		private System.Windows.Forms.RadioButton radioLAN;
		private System.Windows.Forms.Label lblTitle1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Page_1()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			Banner.Title = ConnectionWizardResources.Page1_Title;
			Banner.Subtitle = ConnectionWizardResources.Page1_Subtitle;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Page_1));
            this.radioUSB = new System.Windows.Forms.RadioButton();
            this.radioLAN = new System.Windows.Forms.RadioButton();
            this.lblTitle1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Banner
            // 
            resources.ApplyResources(this.Banner, "Banner");
            this.Banner.Name = "Banner";
            // 
            // radioUSB
            // 
            resources.ApplyResources(this.radioUSB, "radioUSB");
            this.radioUSB.Checked = true;
            this.radioUSB.Name = "radioUSB";
            this.radioUSB.TabStop = true;
            this.radioUSB.UseVisualStyleBackColor = true;
            // 
            // radioLAN
            // 
            resources.ApplyResources(this.radioLAN, "radioLAN");
            this.radioLAN.Name = "radioLAN";
            this.radioLAN.UseVisualStyleBackColor = true;
            // 
            // lblTitle1
            // 
            resources.ApplyResources(this.lblTitle1, "lblTitle1");
            this.lblTitle1.Name = "lblTitle1";
            // 
            // Page_1
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblTitle1);
            this.Controls.Add(this.radioLAN);
            this.Controls.Add(this.radioUSB);
            this.Name = "Page_1";
            this.Load += new System.EventHandler(this.Page_1_Load);
            this.WizardNext += new Ralnevan.Wizard.Base.WizardPageEventHandler(this.Page_1_WizardNext);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.Page_1_SetActive);
            this.Controls.SetChildIndex(this.radioUSB, 0);
            this.Controls.SetChildIndex(this.radioLAN, 0);
            this.Controls.SetChildIndex(this.lblTitle1, 0);
            this.Controls.SetChildIndex(this.Banner, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		private void Page_1_Load(object sender, System.EventArgs e)
		{
		}

		private void Page_1_WizardNext(object sender, Ralnevan.Wizard.Base.WizardPageEventArgs e)
		{
			// Pages are addressed by their type name. The USB radio button starts checked in the
			// designer, so unless LAN is chosen the next page is Page_2USB.
			e.NewPage = radioUSB.Checked ? typeof(Page_2USB).Name : typeof(Page_2LAN).Name;
		}

		private void Page_1_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
		{
			SetWizardButtons(WizardButtons.Next);
		}
    }
}
