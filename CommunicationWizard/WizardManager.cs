/*
 * Wizard controller: it holds the values the pages share, registers the four pages in order, and
 * records the wizard's result in the parent form's DialogResult.
 */
using Ralnevan.Wizard.Base;
using System.Windows.Forms;
using CommunicationWizard.ConnectionWizard;

namespace CommunicationWizard
{
	/// <summary>
	/// Summary description for WizardManager.
	/// </summary>
	public class WizardManager : WizardManagerBase
	{
		public string PortType
        {
            get { return _PortType; }
            set { _PortType = value; }
        }

		public string Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

		public string MAC
        {
            get { return _MAC; }
            set { _MAC = value; }
        }

		private string _PortType = "";
		private string _Port = "";
		private string _MAC = "";

		public bool USB = false;

		public WizardManager()
		{
			Title = ConnectionWizardResources.ConnectionWizard_Title;

			Pages.Add(new Page_1());

			Pages.Add(new Page_2USB());

			Pages.Add(new Page_2LAN());

			Pages.Add(new Page_3());
		}

        /// <summary>
        /// The new keyword hides the base Show, so this version runs only when it is called through
        /// a WizardManager reference.
        /// </summary>
        public new void Show(Form parent)
		{
			parent.DialogResult = base.Show(parent);
		}
	}
}
