using System.Drawing;
using System.Windows.Forms;

namespace Ralnevan.Wizard.Base
{
	/// <summary>
	/// The strip at the top of an inner page: a bold title over a subtitle.
	/// </summary>
	public class WizardBanner : UserControl
	{
		private Label _title = new Label();
		private Label _subtitle = new Label();

		public WizardBanner()
		{
			BackColor = Color.White;
			Dock = DockStyle.Top;
			Height = 64;
			_title.SetBounds(12, 10, 460, 20);
			_title.Font = new Font(Font, FontStyle.Bold);
			_subtitle.SetBounds(24, 32, 448, 28);
			Controls.Add(_title);
			Controls.Add(_subtitle);
		}

		public string Title
		{
			get { return _title.Text; }
			set { _title.Text = value; }
		}

		public string Subtitle
		{
			get { return _subtitle.Text; }
			set { _subtitle.Text = value; }
		}
	}

	/// <summary>
	/// An inner page of the wizard, with a Banner at its top.
	/// </summary>
	public class InternalWizardPage : WizardPage
	{
		protected WizardBanner Banner = new WizardBanner();

		public InternalWizardPage()
		{
			Controls.Add(Banner);
		}
	}
}
