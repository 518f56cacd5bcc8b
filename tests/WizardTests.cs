/*
 * End-to-end tests of the communication wizard: each test starts FormMain through Run, which calls
 * a list of step functions from a WinForms timer on the wizard's own message loop and moves to the
 * next step only when the current one returns true. Steps find the visible WizardPage and its
 * controls by name through Page, Find and Click, and walk the USB or LAN path with Next and Back.
 * The constructor points XDG_DATA_HOME and SETUPAPI_DEVICES at a per-test temporary folder, and
 * Saved reads settings.xml from that folder after Run returns. The LAN tests wrap Run in a
 * PrinterFixture.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CommunicationWizard;
using Ralnevan.Communication.Network;
using Ralnevan.Wizard.Base;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The wizard as Program starts it (FormMain), driven step by step from a timer on its own
    /// message loop. Needs a display (xvfb-run) and, for the LAN page, a network namespace.
    /// </summary>
    public sealed class WizardTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact and disposes it afterwards, so every test gets
        /// its own empty folder.
        /// </summary>
        private readonly TempFolder _home = new TempFolder();
        private readonly string _settings;

        public WizardTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home.Path);
            // This is where the tests expect the wizard to write its settings, inside the
            // temporary folder.
            _settings = Path.Combine(_home.Path, "Bratero", "settings.xml");
            // Two tab-separated device entries, one per line; the USB test expects only com7 to
            // reach the port list.
            File.WriteAllText(Path.Combine(_home.Path, "devices.txt"), "USB\\VID_0828&PID_0094\\1\tPrinter (COM7)\nPCI\\VEN_1\tOther (COM9)\n");
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", Path.Combine(_home.Path, "devices.txt"));
        }

        public void Dispose() { _home.Dispose(); }

        private static Form Wizard()
        {
            // The wizard is matched by its title, so open dialogs are ignored; this returns null
            // before FormMain shows and after it closes.
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Printer Communication");
        }

        private static WizardPage Page()
        {
            Form wizard = Wizard();
            // The first visible page is taken as the current one. The result is null while no
            // wizard is open, and Run skips those ticks.
            return wizard == null ? null : wizard.Controls.OfType<WizardPage>().FirstOrDefault(p => p.Visible);
        }

        private static T Find<T>(string name) where T : Control
        {
            // Searches nested controls; Single throws if the name is missing or found twice, and
            // that exception ends Run as a failure.
            return (T)Page().Controls.Find(name, true).Single();
        }

        private static bool On<TPage>() { return Page() is TPage; }

        /// <summary>Clicks a button of the page or the wizard once it is enabled.</summary>
        private static bool Click(string button)
        {
            // Nested page controls are searched before the wizard's direct children, so a page
            // button wins over a wizard button with the same name. First throws if neither has
            // one.
            Button b = Page().Controls.Find(button, true).Concat(Wizard().Controls.Find(button, false)).OfType<Button>().First();
            // A disabled button returns false, so the step is retried on the next tick until the
            // button becomes enabled.
            if (!b.Enabled) return false;
            // Posted, so that a modal dialog the click opens runs outside this timer tick.
            b.BeginInvoke((Action)b.PerformClick);
            return true;
        }

        /// <summary>Closes the message box that is open, if any, and tells whether one was.</summary>
        private static bool CloseMessageBox()
        {
            // Any visible modal form other than the wizard itself counts as the message box.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Text != "Printer Communication" && f.Visible);
            if (box == null) return false;
            box.Close();
            return true;
        }

        /// <summary>
        /// Runs the program's FormMain while the steps run in turn from a timer; a step that
        /// returns false is tried again on the next tick.
        /// </summary>
        private static void Run(params Func<bool>[] steps)
        {
            int step = 0;
            Exception failure = null;
            // The deadline is checked on every tick, even after the last step, so a wizard that
            // never closes also fails.
            DateTime deadline = DateTime.Now.AddSeconds(60);
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    try
                    {
                        // A step runs only while a page is visible. False leaves step unchanged,
                        // so the same step runs again 100 ms later.
                        if (step < steps.Length && Page() != null && steps[step]()) step++;
                        if (DateTime.Now > deadline) throw new TimeoutException("Stuck at step " + step);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        timer.Stop();
                        // Closing the forms in reverse order shuts the dialogs opened last before
                        // FormMain, which ends Application.Run.
                        foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToArray()) f.Close();
                    }
                };
                timer.Start();
                // Blocks until FormMain closes, either by Finish or by the failure handler.
                Application.Run(new FormMain());
            }
            // The run stands for a process: its pages, now disposed, leave the scanner with it.
            typeof(ClientScanner).GetField("ScanCompleted", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            if (failure != null) throw new Exception("Wizard step " + step + " failed", failure);
            // Also fails if the wizard closed before every step had run.
            Assert.Equal(steps.Length, step);
        }

        private string Saved(string element)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(_settings);
            // Reads the first child of the root element with that name; a missing element throws.
            return doc.DocumentElement[element].InnerText;
        }

        [Fact]
        public void UsbPathSavesThePort()
        {
            // Going Back from Page_3 and then Next again checks that the chosen port survives the
            // round trip.
            Run(() => On<Page_1>() && Click("btnNext"),
                () => On<Page_2USB>() && Click("btnNext"),
                () => On<Page_3>() && Click("btnBack"),
                () => On<Page_2USB>() && Find<ComboBox>("cmbAvailablePorts").Items.Cast<string>().SequenceEqual(new[] { "com7" }) && Click("btnNext"),
                () =>
                {
                    string summary = Find<TextBox>("txtInfo").Text;
                    Assert.Contains("Port Type:USB", summary);
                    Assert.Contains("Port:com7", summary);
                    return Click("btnFinish");
                });
            Assert.Equal("com7", Saved("Port"));
        }

        [Fact]
        public void LanPathSavesTheScannedPrinter()
        {
            using (new PrinterFixture())
            {
                Run(() => { Find<RadioButton>("radioLAN").Checked = true; return Click("btnNext"); },
                    () => On<Page_2LAN>() && Find<ListView>("lstSearchResult").Items.Count == 1 && Click("btnAdvanced"),
                    () =>
                    {
                        // The Advanced form opens from a posted click, so this step waits until it
                        // is visible.
                        Form advanced = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is AdvancedLANForm && f.Visible);
                        if (advanced == null) return false;
                        ComboBox address = (ComboBox)advanced.Controls["cmbAddress"];
                        // Single throws unless exactly one offered address reads 127.0.0.1.
                        address.SelectedItem = address.Items.Cast<object>().Single(a => a.ToString() == "127.0.0.1");
                        ((NumericUpDown)advanced.Controls["numTimeout"]).Value = 1000;
                        ((Button)advanced.Controls["btnOK"]).PerformClick();
                        return true;
                    },
                    () => Click("btnRefresh"),
                    () => Find<ListView>("lstSearchResult").Items.Count == 1 && Click("btnNext"),
                    () => On<Page_3>() && Click("btnBack"),
                    () =>
                    {
                        ListViewItem item = Find<ListView>("lstSearchResult").Items.Cast<ListViewItem>().Single();
                        // After going Back, the single result row still shows name, address and
                        // MAC in that order.
                        Assert.Equal(new[] { "Test printer", "127.0.0.1", "00:1A:2B:3C:4D:5E" }, item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
                        return On<Page_2LAN>() && Click("btnNext");
                    },
                    () => On<Page_3>() && Find<TextBox>("txtInfo").Text.Contains("Port:127.0.0.1") && Click("btnFinish"));
            }
            Assert.Equal("127.0.0.1", Saved("Port"));
            Assert.Equal("00:1A:2B:3C:4D:5E", Saved("MAC"));
        }

        [Fact]
        public void ManualIpIsValidated()
        {
            ErrorProvider errors = null;
            using (new PrinterFixture())
            {
                Run(() => { Find<RadioButton>("radioLAN").Checked = true; return Click("btnNext"); },
                    () => On<Page_2LAN>() && Find<ListView>("lstSearchResult").Items.Count == 1,
                    () =>
                    {
                        // The page's private ErrorProvider is read by reflection and kept in the
                        // outer variable, so the later step checks the same instance.
                        errors = (ErrorProvider)typeof(Page_2LAN).GetField("errorProvider1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Page());
                        Find<RadioButton>("radioManual").Checked = true;
                        // 300 is outside the 0–255 octet range, so the error is expected as soon
                        // as the text changes.
                        Find<TextBox>("txtIP").Text = "300.1.1.1";
                        Assert.Equal("Not a valid IP address.", errors.GetError(Find<TextBox>("txtIP")));
                        // The click is expected to open a message box instead of moving on; the
                        // next step closes it.
                        return Click("btnNext");
                    },
                    CloseMessageBox,
                    () =>
                    {
                        Assert.True(On<Page_2LAN>());
                        Find<TextBox>("txtIP").Text = "127.0.0.2";
                        // An empty string means the provider no longer reports an error for the
                        // box.
                        Assert.Equal("", errors.GetError(Find<TextBox>("txtIP")));
                        return Click("btnNext");
                    },
                    () => On<Page_3>() && Click("btnFinish"));
            }
            Assert.Equal("127.0.0.2", Saved("Port"));
        }
    }
}
