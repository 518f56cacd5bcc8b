using System;
using System.Windows.Forms;
using Ralnevan.Wizard.Base;


namespace CommunicationWizard
{
	/// <summary>
	/// Summary description for FormMain.
	/// </summary>
	public class FormMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public FormMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// The settings instance must exist and be loaded before the wizard opens, because the
			// finish page writes to and saves this same instance.
			TelvoTor.AppConfig.InitInstance();
			TelvoTor.AppConfig.GetInstance().LoadSettings();

			this.Visible = false;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// FormMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6, 13);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 264);
			this.Name = "FormMain";
			this.Text = "FormMain";
			this.Load += new System.EventHandler(this.FormMain_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void FormMain_Load(object sender, System.EventArgs e)
		{
			// Do not show this form
			this.Hide();
			// Show the wizard
			WizardManager wm = new WizardManager();
			// The wizard's result is stored in this form's DialogResult. Close runs only after
			// Show returns.
			wm.Show(this);
			// When the wizard is finished, close this form - the application will exit
			Close();
		}
	}
}
