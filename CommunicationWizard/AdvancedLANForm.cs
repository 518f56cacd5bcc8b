using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace CommunicationWizard
{
	/// <summary>
	/// Lets the user pick the local address the LAN search is sent from, and its timeout.
	/// </summary>
	public class AdvancedLANForm : Form
	{
		public class AdvancedLANSettings
		{
			public IPAddress IPAddress;
			public int TimeoutMS;
		}

		private AdvancedLANSettings _settings = new AdvancedLANSettings();
		private ComboBox cmbAddress = new ComboBox();
		private NumericUpDown numTimeout = new NumericUpDown();

		public AdvancedLANSettings LANSettings
		{
			get { return _settings; }
		}

		public AdvancedLANForm()
		{
			Text = "Advanced";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(300, 120);

			Label lblAddress = new Label();
			lblAddress.Text = "Search from:";
			lblAddress.SetBounds(12, 15, 90, 20);
			cmbAddress.Name = "cmbAddress";
			cmbAddress.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbAddress.SetBounds(105, 12, 180, 21);
			// This machine's IPv4 addresses, loopback included.
			cmbAddress.Items.AddRange(NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
				.Select(a => a.Address)
				.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
				.Cast<object>().ToArray());

			Label lblTimeout = new Label();
			lblTimeout.Text = "Timeout (ms):";
			lblTimeout.SetBounds(12, 47, 90, 20);
			numTimeout.Name = "numTimeout";
			numTimeout.SetBounds(105, 44, 100, 20);
			numTimeout.Minimum = 100;
			numTimeout.Maximum = 60000;
			numTimeout.Increment = 500;

			Button btnOK = new Button();
			btnOK.Name = "btnOK";
			btnOK.Text = "OK";
			btnOK.SetBounds(129, 85, 75, 23);
			btnOK.Click += btnOK_Click;
			Button btnCancel = new Button();
			btnCancel.Text = "Cancel";
			btnCancel.SetBounds(210, 85, 75, 23);
			btnCancel.DialogResult = DialogResult.Cancel;
			AcceptButton = btnOK;
			CancelButton = btnCancel;

			Controls.AddRange(new Control[] { lblAddress, cmbAddress, lblTimeout, numTimeout, btnOK, btnCancel });
			Load += AdvancedLANForm_Load;
		}

		private void AdvancedLANForm_Load(object sender, EventArgs e)
		{
			// Shows the settings the caller put in LANSettings before opening the dialog.
			int index = _settings.IPAddress == null ? -1 : cmbAddress.Items.IndexOf(_settings.IPAddress);
			cmbAddress.SelectedIndex = index >= 0 ? index : (cmbAddress.Items.Count > 0 ? 0 : -1);
			numTimeout.Value = Math.Max(numTimeout.Minimum, Math.Min(numTimeout.Maximum, _settings.TimeoutMS));
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			if (cmbAddress.SelectedItem != null)
				_settings.IPAddress = (IPAddress)cmbAddress.SelectedItem;
			_settings.TimeoutMS = (int)numTimeout.Value;
			DialogResult = DialogResult.OK;
		}
	}
}
