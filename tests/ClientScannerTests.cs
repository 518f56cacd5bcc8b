/*
 * Runs a device discovery from the loopback address and collects every reply, once with the
 * printer fixture running and once with nothing listening. Scan joins the asynchronous scan to the
 * test by waiting on an event that the completion handler sets, and gives up after five seconds.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Ralnevan.Communication.Network;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Discovery from 127.0.0.1, as the wizard's LAN page scans. Runs only in a network namespace
    /// (the README's test command), where the broadcast stays on loopback.
    /// </summary>
    public class ClientScannerTests
    {
        private static List<ClientInfo> Scan()
        {
            List<ClientInfo> found = new List<ClientInfo>();
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                ClientScanner.ScanComplete done = () => completed.Set();
                ClientScanner.ScanCompleted += done;
                try
                {
                    // Replies are added under a lock because the callback may run on a thread
                    // other than the test's.
                    ClientScanner.BeginScan(IPAddress.Loopback, 1000, client => { lock (found) found.Add(client); });
                    Assert.True(completed.WaitOne(5000), "ScanCompleted was not raised");
                }
                finally
                {
                    // The completion event is static, so the handler is removed even when the wait
                    // fails. Otherwise a later scan would call Set on this disposed wait handle.
                    ClientScanner.ScanCompleted -= done;
                }
            }
            return found;
        }

        [Fact]
        public void ScanFindsThePrinter()
        {
            using (new PrinterFixture())
            {
                ClientInfo printer = Assert.Single(Scan());
                Assert.Equal("Test printer", printer.Description);
                Assert.Equal(IPAddress.Loopback, printer.IP);
                Assert.Equal(IPAddress.Parse("255.0.0.0"), printer.SubnetMask);
                Assert.Equal(new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }, printer.MAC);
            }
        }

        [Fact]
        public void ScanWithNothingAnsweringCompletesEmpty()
        {
            // No fixture runs here, so this checks that completion is still raised when no reply
            // comes.
            Assert.Empty(Scan());
        }
    }
}
