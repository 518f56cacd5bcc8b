using System;
using System.Windows.Forms;

namespace CommunicationWizard
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new FormMain());
		}
	}
}
