using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Ralnevan.Wizard.Base
{
	[Flags]
	public enum WizardButtons
	{
		None = 0,
		Back = 1,
		Next = 2,
		Finish = 4,
	}

	/// <summary>
	/// NewPage is the type name of the page to go to; left empty, the wizard goes to the
	/// following (Next) or preceding (Back) page of its Pages.
	/// </summary>
	public class WizardPageEventArgs : CancelEventArgs
	{
		public string NewPage { get; set; }
	}

	public delegate void WizardPageEventHandler(object sender, WizardPageEventArgs e);

	/// <summary>
	/// One page of a wizard. The wizard raises SetActive as the page is shown, and WizardNext,
	/// WizardBack and WizardFinish as the user presses those buttons on it.
	/// </summary>
	public class WizardPage : UserControl
	{
		public WizardManagerBase WizardManager { get; internal set; }

		public event CancelEventHandler SetActive;
		public event WizardPageEventHandler WizardNext;
		public event WizardPageEventHandler WizardBack;
		public event CancelEventHandler WizardFinish;

		protected void SetWizardButtons(WizardButtons buttons)
		{
			if (WizardManager != null)
				WizardManager.SetButtons(buttons);
		}

		internal void OnSetActive(CancelEventArgs e)
		{
			if (SetActive != null) SetActive(this, e);
		}

		internal void OnWizardNext(WizardPageEventArgs e)
		{
			if (WizardNext != null) WizardNext(this, e);
		}

		internal void OnWizardBack(WizardPageEventArgs e)
		{
			if (WizardBack != null) WizardBack(this, e);
		}

		internal void OnWizardFinish(CancelEventArgs e)
		{
			if (WizardFinish != null) WizardFinish(this, e);
		}
	}
}
