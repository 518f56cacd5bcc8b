/*
 * Lets the user choose a network printer, either from a background LAN scan or by typing an IP
 * address, and stores the choice in the wizard manager. On the first activation the page takes
 * this host's first address and starts a scan through ClientScanner. Each found client arrives in
 * FoundPrinter and the end of the scan in ClientScanner_ScanCompleted; both may run on another
 * thread and re-queue themselves on the UI thread before touching controls. The two radio buttons
 * switch which group box is enabled, and the Next handler reads either the selected list row or
 * the validated text box.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;

using Ralnevan.Wizard.Base;
using Ralnevan.Communication.Network;
using TelvoTor;

namespace CommunicationWizard
{
    public partial class Page_2LAN : InternalWizardPage
    {
        /// <summary>
        /// Address the scan starts from, set on first activation from this host's DNS entry or
        /// replaced from the advanced dialog.
        /// </summary>
        IPAddress _Localhost = null;
        /// <summary>
        /// True from the start of a scan until its completion handler runs; Refresh is ignored in
        /// that time.
        /// </summary>
        bool _IsSearching = false;
        /// <summary>
        /// Cleared after the first SetActive, so coming back to this page keeps the earlier results
        /// instead of scanning again.
        /// </summary>
        bool _FirstTime = true;
        int _Timeout = 3000; //ms

        //when the search is complete, move focus to first item in the 
        //detected list, so keyboard interface can be used immediately

        static Object _Lock = new Object();

        /// <summary>
        /// Lets ClientScanner_ScanCompleted re-enter itself on the UI thread through BeginInvoke.
        /// </summary>
        private delegate void VoidDelegate();

        public Page_2LAN()
        {
            InitializeComponent();

            Banner.Title = ConnectionWizard.ConnectionWizardResources.Page2LAN_Title;
            Banner.Subtitle = ConnectionWizard.ConnectionWizardResources.Page2LAN_Subtitle;
            errorProvider1.BlinkStyle = ErrorBlinkStyle.NeverBlink;
            // ScanCompleted is a static event of ClientScanner, so this handler is attached to the
            // class rather than to one scan.
            ClientScanner.ScanCompleted +=new ClientScanner.ScanComplete(ClientScanner_ScanCompleted);
        }

        private void Page_2LAN_SetActive(object sender, CancelEventArgs e)
        {
            // Only the first activation starts a scan, with all buttons off until it ends. Later
            // visits enable Next when there is a result or manual mode is chosen, and otherwise
            // only Back.
            if (_FirstTime)
            {
                SetWizardButtons(WizardButtons.None);

                // If it was unchecked, this raises InputMode_CheckedChanged, which enables the
                // search group and disables the manual one.
                radioSearch.Checked = true;
                IPAddress[] addressList = Dns.GetHostByName(Dns.GetHostName()).AddressList;
                // On a host with several addresses, only the first is used unless the advanced
                // dialog replaces it.
                _Localhost = addressList[0]; // use first ip

                UpdatePrinterList();
            }
            else
            {
                if (lstSearchResult.Items.Count > 0 || radioManual.Checked)
                {
                    SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
                }
                else
                {
                    SetWizardButtons(WizardButtons.Back);
                }
            }

            _FirstTime = false;
        }

        private void UpdatePrinterList()
        {
            // Set before anything that can throw, because the catch block clears it again through
            // the completion handler.
            _IsSearching = true;

            try
            {
                SetWizardButtons(WizardButtons.None);
                btnRefresh.Enabled = false;

                //show hourglass
                picSearchAnim.Visible = true;
                lblSearching.Visible = true;

                //clear be4 invalidate or listview will remain unchanged as new stuff gets added
                lstSearchResult.Items.Clear();
                lstSearchResult.Invalidate(true);

                // Each result comes back through FoundPrinter, and the end of the scan through the
                // ScanCompleted event.
                ClientScanner.BeginScan(_Localhost, _Timeout, new ClientScanner.ClientFoundCallback(FoundPrinter));
            }
            catch (Exception ex)
            {
                Debug.WriteLine("UpdatePrinterList:\r\nMessage: " + ex.Message + "\r\nSource: " + ex.Source + "\r\nStack trace: " + ex.StackTrace);

                // The list was cleared above, so the completion handler called next takes its
                // empty-list branch: it shows the not-found message as well and enables only Back.
                MessageBox.Show(this, ex.Message, ConnectionWizard.ConnectionWizardResources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The scan did not start: end the search here, as ScanCompleted would.
                ClientScanner_ScanCompleted();
            }
        }

        private void ClientScanner_ScanCompleted()
        {

            //called in another thread
            if (this.InvokeRequired)
            {
                // Re-queues this method on the UI thread and returns; the second call runs the
                // body below.
                this.BeginInvoke(new VoidDelegate(ClientScanner_ScanCompleted));
                return;
            }

            _IsSearching = false;

            btnRefresh.Enabled = true;

            picSearchAnim.Visible = false;
            lblSearching.Visible = false;

            lock (_Lock)
            {
                // With results, Next is enabled and the first row is selected, unless FoundPrinter
                // already selected the row that matches the configured port.
                if (lstSearchResult.Items.Count > 0)
                {
                    SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
                    lstSearchResult.Focus();

                    if (lstSearchResult.SelectedItems.Count == 0)
                        lstSearchResult.Items[0].Selected = true;
                }
                else
                {
                    Debug.WriteLine("No printer was found.");
                    MessageBox.Show(this, ConnectionWizard.ConnectionWizardResources.NoPrinterWasFoundClickRefreshToSearchAgain, ConnectionWizard.ConnectionWizardResources.NoPrinterFound, MessageBoxButtons.OK, MessageBoxIcon.Information);

                    SetWizardButtons(WizardButtons.Back);
                }
            }

        }

        //this executed in another thread
        //NOTE: may happen after the wizard page has gone away! (beware of System.ObjectDisposedException)
        private void FoundPrinter(ClientInfo th2)
        {
            //check whether target thread owns window handle (if no, use BeginInvoke/ Invoke)
            if (this.InvokeRequired)
            {
                // Passes the same ClientInfo to the UI thread; controls are touched only on that
                // second call.
                ClientScanner.ClientFoundCallback c = new ClientScanner.ClientFoundCallback(FoundPrinter);
                this.BeginInvoke(c, th2);
                return;
            }

            lock (_Lock)
            {
                //Name
                ListViewItem newItem = new ListViewItem(th2.Description);
                // Keeps the ClientInfo in Tag so that the Next handler can read its IP and MAC
                // from the selected row.
                newItem.Tag = th2;

                //IP
                ListViewItem.ListViewSubItem newSub = new ListViewItem.ListViewSubItem(newItem, th2.IP.ToString());

                //MAC
                ListViewItem.ListViewSubItem newSub2 = new ListViewItem.ListViewSubItem(newItem,
                    string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", th2.MAC[0], th2.MAC[1], th2.MAC[2], th2.MAC[3], th2.MAC[4], th2.MAC[5]));

                // The MAC sub-item built above joins the first six bytes as two-digit uppercase
                // hex, so bytes 0, 26, 43, 60, 77, 94 give 00:1A:2B:3C:4D:5E; at least six bytes
                // are needed.
                newItem.SubItems.Add(newSub);
                newItem.SubItems.Add(newSub2);

                // Sub-item 1 is the IP column, so after adding, the row is preselected when its IP
                // text equals the configured port string.
                this.lstSearchResult.Items.Add(newItem);

                //select port from current port
                if (newItem.SubItems[1].Text == AppConfig.GetInstance().Port)
                    newItem.Selected = true;

            }
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            if (!_IsSearching) UpdatePrinterList();
        }

        private void btnAdvanced_Click(object sender, EventArgs e)
        {
            AdvancedLANForm advForm = new AdvancedLANForm();

            // The dialog starts from the current values, which are taken back only on OK and take
            // effect at the next scan.
            advForm.LANSettings.IPAddress = _Localhost;
            advForm.LANSettings.TimeoutMS = _Timeout;

            DialogResult result = advForm.ShowDialog();
            if (result == DialogResult.OK)
            {
                AdvancedLANForm.AdvancedLANSettings sett = advForm.LANSettings;

                _Localhost = sett.IPAddress;
                _Timeout = sett.TimeoutMS;

            }
            // ShowDialog does not dispose the form when it closes, so it is disposed here.
            advForm.Dispose();

        }

        private void Page_2LAN_WizardBack(object sender, WizardPageEventArgs e)
        {
            // Pages are named by their class names, so Back goes to Page_1.
            e.NewPage = typeof(Page_1).Name;
        }

        private void Page_2LAN_WizardNext(object sender, WizardPageEventArgs e)
        {

            // The sender is the page raising the event; its manager carries the port settings to
            // later pages.
            WizardManager wizManager = (WizardManager)((WizardPage)sender).WizardManager;

            if (radioSearch.Checked)
            {
                // Cancelling keeps the wizard on this page.
                if (lstSearchResult.SelectedItems.Count == 0)
                {
                    MessageBox.Show(this, ConnectionWizard.ConnectionWizardResources.YouMustSelectAPrinterInTheList, ConnectionWizard.ConnectionWizardResources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    e.Cancel = true;
                    return;
                }
                else
                {
                    wizManager.PortType = ConnectionWizard.ConnectionWizardResources.PortType_Network;
                    // Port gets the scanned IP as text, and MAC gets the same colon-separated hex
                    // form shown in the list.
                    wizManager.Port = ((ClientInfo)lstSearchResult.SelectedItems[0].Tag).IP.ToString();
                    byte[] mac = ((ClientInfo)lstSearchResult.SelectedItems[0].Tag).MAC;
                    string s = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
                    wizManager.MAC = s;
                }
            }
            else if(radioManual.Checked)
            {
                // The text is checked again when Next is pressed, so only a value that passes is
                // stored as the port.
                if(!ValidateIP())
                {
                    MessageBox.Show(this, "Please enter a valid IP", ConnectionWizard.ConnectionWizardResources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    e.Cancel = true;
                    return;
                }
                else
                {
                    wizManager.PortType = ConnectionWizard.ConnectionWizardResources.PortType_Network;
                    // A typed address has no known MAC, so a MAC from an earlier choice is cleared.
                    wizManager.Port = txtIP.Text;
                    wizManager.MAC = "";
                }
            }

            // Both modes end here: the connection is marked as not USB and the wizard moves to
            // Page_3.
            wizManager.USB = false;
            e.NewPage = typeof(Page_3).Name;
        }

        private void InputMode_CheckedChanged(object sender, EventArgs e)
        {
            // Both radio buttons share this handler, so it runs for the one turning off and the
            // one turning on; because it reads radioManual rather than the sender, each call gives
            // the same result.
            if (radioManual.Checked == true)
            {
                grpManual.Enabled = true;
                grpSearch.Enabled = false;
                if (txtIP.Text.Length > 0)
                {
                    // Shows the error icon again for text kept from an earlier manual entry; empty
                    // text gets no error.
                    ValidateIP();
                }
            }
            else
            {
                // Clears the error icon so that it does not stay beside the disabled text box.
                errorProvider1.SetError(txtIP, "");
                grpManual.Enabled = false;
                grpSearch.Enabled = true;
            }
        }

        private void txtIP_TextChanged(object sender, EventArgs e)
        {
            ValidateIP();
        }

        private bool ValidateIP()
        {
            IPAddress addr;
            bool flag = false;
            string ipPattern = @"\d\d?\d?\.\d\d?\d?\.\d\d?\d?\.\d\d?\d?";
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(ipPattern);
            System.Text.RegularExpressions.Match match = rgx.Match(txtIP.Text);
            if (match.Success)
            {
                flag = IPAddress.TryParse(txtIP.Text, out addr);
            }
            else
                flag = false;

            if(!flag)
                errorProvider1.SetError(txtIP, "Not a valid IP address.");
            else
            {
                // A valid address also enables Next, since manual mode needs no scan result.
                SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
                errorProvider1.SetError(txtIP,"");
            }
            return flag;
        }

    }
}
