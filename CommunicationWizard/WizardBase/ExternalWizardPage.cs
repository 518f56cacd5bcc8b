using System.Drawing;
using System.Windows.Forms;

namespace Ralnevan.Wizard.Base
{
	/// <summary>
	/// A first or last page of the wizard, with an image down its left side.
	/// </summary>
	public class ExternalWizardPage : WizardPage
	{
		private PictureBox _sidebar = new PictureBox();

		public ExternalWizardPage()
		{
			_sidebar.Dock = DockStyle.Left;
			_sidebar.Width = 164;
			_sidebar.SizeMode = PictureBoxSizeMode.StretchImage;
			Controls.Add(_sidebar);
		}

		public Image SidebarImage
		{
			get { return _sidebar.Image; }
			set { _sidebar.Image = value; }
		}
	}
}
