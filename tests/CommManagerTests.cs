/*
 * Exercises the communication library end to end over a TCP port to a printer fixture on loopback.
 * It covers raw transactions, scripted queries, single and batched uploads with progress, cancel
 * and error callbacks, chunked upload and download, user switching, file and storage queries, and
 * port events. xUnit builds a new instance for each test, so every test gets its own fixture,
 * remote file tree, local temporary folder, port and manager, and Dispose tears them down. Remote
 * paths such as "/a.txt" map to files under the fixture's folder, which the tests read and write
 * directly through Local.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ralnevan.Communication;
using Ralnevan.Communication.Ports;
using Ralnevan.Communication.Protocol;
using Ralnevan.Communication.ScriptedCommands;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The library's jobs over TcpPort against the printer stand-in.
    /// </summary>
    public sealed class CommManagerTests : IDisposable
    {
        private readonly PrinterFixture _printer = new PrinterFixture();
        private readonly TempFolder _local = new TempFolder();
        private readonly IPort _port;
        private readonly CommManager _manager;

        public CommManagerTests()
        {
            // The connection string is host:port. The fixture was started on port 0, so its actual
            // port is read back from the device.
            _port = BasePort.CreatePort("127.0.0.1:" + _printer.Device.Port);
            _manager = new CommManager(_port);
        }

        public void Dispose()
        {
            // Closes the port only if a test left it open.
            if (_port.IsOpen) _port.Close();
            _printer.Dispose();
            _local.Dispose();
        }

        private static byte[] Bytes(int length)
        {
            byte[] data = new byte[length];
            // Seeding by length makes the content repeatable for a given size while still
            // differing between sizes.
            new Random(length).NextBytes(data);
            return data;
        }

        [Fact]
        public void ExecuteRunsTransactionsAndScripts()
        {
            File.WriteAllText(_printer.Local("a.txt"), "abc");
            Transaction open = new Transaction(Message.CommandFileOpen("/a.txt", Message.enumFileMode.Read_FileMode));
            _manager.Execute(open);
            Assert.True(open.Success);
            // A successful open replies with a two-digit handle.
            Assert.Matches(@"^\d\d$", open.Reply);
            // GetFiles runs a script on the printer, with its arguments passed as quoted script
            // literals. The listing has one "size path" line per file, here 3 bytes for "abc".
            Assert.Equal("3 /a.txt\n", _manager.Execute(new GetFiles("'/'", "'rl'")));
        }

        [Fact]
        public void MissingRemoteFileGivesTransactionException()
        {
            Transaction open = new Transaction(Message.CommandFileOpen("/missing", Message.enumFileMode.Read_FileMode));
            // Execute does not throw on a device error. The failure stays on the transaction, with
            // the device's error name as the message.
            _manager.Execute(open);
            Assert.False(open.Success);
            Assert.IsType<TransactionException>(open.Exception);
            Assert.Equal("ENOENT", open.Exception.Message);
        }

        [Fact]
        public void TransferFileUploadsOneFile()
        {
            byte[] data = Bytes(1500);
            // A null progress callback is accepted.
            _manager.TransferFile(new CommManager.TransferParameters(data, "/one.bin"), null);
            Assert.Equal(data, File.ReadAllBytes(_printer.Local("one.bin")));
        }

        [Fact]
        public void BatchReportsProgressFromNegativeTotalToTotal()
        {
            var batch = new[] { new CommManager.TransferParameters(Bytes(1200), "/b1.bin"), new CommManager.TransferParameters(Bytes(300), "/b2.bin") };
            List<int> progress = new List<int>();
            _manager.TransferFile(batch, (int value, ref bool cancel) => progress.Add(value));
            // The first report is the negated total of the batch: 1200 + 300 = 1500, reported as
            // -1500 before any byte is sent.
            Assert.Equal(-1500, progress[0]);
            Assert.Equal(1500, progress.Last());
            // Pairs each report after the first with the next one, so every later value must be no
            // smaller than the one before it.
            Assert.True(progress.Skip(1).Zip(progress.Skip(2), (a, b) => a <= b).All(rising => rising));
            Assert.Equal(300, new FileInfo(_printer.Local("b2.bin")).Length);
            // An empty batch transfers nothing and returns 0.
            Assert.Equal(0, _manager.TransferFile(new CommManager.TransferParameters[0], null));
        }

        [Fact]
        public void CancelInTheCallbackStopsTheBatch()
        {
            var batch = new[] { new CommManager.TransferParameters(Bytes(3000), "/c1.bin"), new CommManager.TransferParameters(Bytes(10), "/c2.bin") };
            // The first report is negative, so cancel is only set on the first positive progress,
            // partway into the 3000-byte file. The batch then ends with an exception, and the
            // second file is never created.
            Assert.Throws<ApplicationException>(() => _manager.TransferFile(batch, (int value, ref bool cancel) => cancel = value > 0));
            Assert.False(File.Exists(_printer.Local("c2.bin")));
        }

        [Fact]
        public void FailureGoesToTheErrorCallback()
        {
            var batch = new[] { new CommManager.TransferParameters(Bytes(10), "/no/such/folder.bin"), new CommManager.TransferParameters(Bytes(10), "/e2.bin") };
            List<string> failed = new List<string>();
            // With an error callback, a failed file is reported and the batch goes on instead of
            // throwing. Here the missing folder fails with ENOENT, while the second file is still
            // written.
            _manager.TransferFile(batch, null, (local, remote, exc) => failed.Add(remote + " " + exc.Message));
            Assert.Equal(new[] { "/no/such/folder.bin ENOENT" }, failed);
            Assert.True(File.Exists(_printer.Local("e2.bin")));
        }

        [Fact]
        public void UploadAndDownloadKeepEveryByte()
        {
            // Three full data blocks plus 500 bytes, so the last chunk is a partial one.
            byte[] data = Bytes(Message.DataMaxLength * 3 + 500);
            // The payload starts with the same two characters that open every protocol frame. A
            // transfer that mistook data for a frame header would therefore corrupt it.
            data[0] = (byte)'#';
            data[1] = (byte)'!';
            string local = _local.File("up.bin", data);
            new Upload(local, "/up.bin", _port).Start();
            Assert.Equal(data, File.ReadAllBytes(_printer.Local("up.bin")));

            string back = Path.Combine(_local.Path, "back.bin");
            new Download("/up.bin", back, _port).Start();
            Assert.Equal(data, File.ReadAllBytes(back));
        }

        [Fact]
        public void EmptyFileUploadsEvenWithinAMillisecond()
        {
            string local = _local.File("empty.bin", new byte[0]);
            // Twenty back-to-back zero-length uploads of the same file must each succeed and leave
            // the file empty.
            for (int i = 0; i < 20; i++)
                new Upload(local, "/empty.bin", _port).Start();
            Assert.Equal(0, new FileInfo(_printer.Local("empty.bin")).Length);
        }

        [Fact]
        public void DownloadOfAMissingFileThrows()
        {
            // Unlike a bare transaction, a download reports a missing remote file by throwing.
            Assert.Throws<CommunicationException>(() => new Download("/missing", Path.Combine(_local.Path, "m"), _port).Start());
        }

        [Fact]
        public void ChangeUserByRoleAndByPassword()
        {
            // ann has no password, so the one-argument form is enough. bob's password is answered
            // through the callback, using both the static per-port form and the instance form.
            _manager.ChangeUser("ann");
            Assert.Equal("ann", _manager.CurrentUser());
            CommManager.ChangeUser(_port, "bob", "secret", CommExample.Program.Response);
            Assert.Equal("bob", CommManager.CurrentUser(_port));
            // A null password and callback are accepted for a user without a password.
            _manager.ChangeUser("ann", null, null);
            _manager.ChangeUser("bob", "secret", CommExample.Program.Response);
            Assert.Equal("bob", _manager.CurrentUser());
        }

        [Fact]
        public void WrongPasswordOrNoCallbackIsRefused()
        {
            _manager.ChangeUser("ann");
            // A wrong password is refused by the device. A missing callback fails on the client
            // side with a different exception. None of these attempts changes the current user.
            Assert.Throws<TransactionException>(() => CommManager.ChangeUser(_port, "bob", "wrong", CommExample.Program.Response));
            Assert.Throws<TransactionException>(() => _manager.ChangeUser("bob", "wrong", CommExample.Program.Response));
            Assert.Throws<CommunicationException>(() => CommManager.ChangeUser(_port, "bob", "secret", null));
            Assert.Throws<CommunicationException>(() => _manager.ChangeUser("bob", "secret", null));
            Assert.Equal("ann", _manager.CurrentUser());
        }

        [Fact]
        public void FileQueries()
        {
            // The apostrophe in the name must survive the quoting used by both the existence check
            // and the listing.
            File.WriteAllText(_printer.Local("it's.txt"), "12345");
            Assert.True(_manager.FileExists("/it's.txt"));
            Assert.False(_manager.FileExists("/nothing.txt"));
            Assert.Equal("5 /it's.txt\n", _manager.Files("/"));
        }

        [Fact]
        public void CardFreeAndFormat()
        {
            // The card counts as inserted only when a card folder exists in the fixture's tree.
            Assert.False(_manager.IsCardInserted());
            Directory.CreateDirectory(_printer.Local("card"));
            File.WriteAllBytes(Path.Combine(_printer.Local("card"), "x.bin"), new byte[1000]);
            Assert.True(_manager.IsCardInserted());
            // Free space is the 64 MiB card size minus the bytes stored: 67108864 - 1000 =
            // 67107864.
            Assert.Equal(64 * 1024 * 1024 - 1000, _manager.Free("/card"));
            Directory.CreateDirectory(_printer.Local("usb"));
            File.WriteAllText(Path.Combine(_printer.Local("usb"), "y.txt"), "y");
            _manager.Format("/usb");
            Assert.Empty(Directory.GetFileSystemEntries(_printer.Local("usb")));
            // Formatting /usb empties only that folder, so the card's free space is unchanged.
            Assert.Equal(64 * 1024 * 1024 - 1000, _manager.Free("/card"));
            _manager.Format("/card");
            Assert.Empty(Directory.GetFileSystemEntries(_printer.Local("card")));
            Assert.Equal(64 * 1024 * 1024, _manager.Free("/card"));
        }

        [Fact]
        public void FormatWithoutCardThrowsTheDeviceError()
        {
            // With no card folder, the script's device error surfaces as a
            // LuaCommunicationException carrying ENODEV.
            Assert.Equal("ENODEV", Assert.Throws<LuaCommunicationException>(() => _manager.Format("/card")).Message);
        }

        [Fact]
        public void UnreachablePrinterGivesThePortError()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The listener only reserves a free port number. Stopping it before any call leaves
            // nothing listening there, so the connection is refused.
            CommManager manager = new CommManager(BasePort.CreatePort("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port));
            listener.Stop();
            // Building the manager does not connect. The port error appears on the first call,
            // both for a plain query and for a script.
            Assert.Throws<PortCommunicationException>(() => manager.CurrentUser());
            Assert.Throws<PortCommunicationException>(() => manager.Format("/card"));
        }

        [Fact]
        public void PrinterClosingTheConnectionEndsTheReceiveLoop()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPort port = new TcpPort("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            port.Open();
            // The server side accepts and closes at once, so the client is left with a connection
            // closed by its peer.
            listener.AcceptTcpClient().Close();
            listener.Stop();
            // Measures processor time over one idle second. A receive loop that kept retrying on
            // the closed connection would use most of it, well over the 500 ms limit.
            TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
            Thread.Sleep(1000);
            TimeSpan used = Process.GetCurrentProcess().TotalProcessorTime - before;
            port.Close();
            Assert.True(used < TimeSpan.FromMilliseconds(500), "CPU time while idle: " + used);
        }

        [Fact]
        public void PortEventsLogAndLock()
        {
            List<string> events = new List<string>();
            EventHandler opened = (s, e) => events.Add("open " + ((IPort)s).Name);
            EventHandler closed = (s, e) => events.Add("close");
            // The event manager is a process-wide singleton, so the handlers are removed in
            // finally to keep them out of later tests.
            PortEventManager.GetInstance().AfterPortOpen += opened;
            PortEventManager.GetInstance().AfterPortClose += closed;
            try
            {
                ((BasePort)_port).LoggingEnabled = true;
                _manager.CurrentUser();
            }
            finally
            {
                PortEventManager.GetInstance().AfterPortOpen -= opened;
                PortEventManager.GetInstance().AfterPortClose -= closed;
            }
            // One query opens the port and closes it again after the reply.
            Assert.Equal(new[] { "open " + _port.Name, "close" }, events);
            // The log shows the sent frame: the header, the UR command and a zero data length with
            // no CRC.
            Assert.Contains("Send data binary=<START(7)>#!UR000<END>", _port.WriteLog());

            _port.Lock(null);
            // Unlocking with a freshly made Guid, which cannot be the lock's token, is rejected.
            Assert.Throws<ArgumentException>(() => _port.UnLock(Guid.NewGuid()));
        }

        [Fact]
        public void PortTypesFromConnectionStrings()
        {
            // A COM name gives a local port; an address, with or without a port, gives a networked
            // one.
            Assert.Equal(BasePort.enumPortType.PortTypeLocalPort, BasePort.WhatType("COM3"));
            Assert.Equal(BasePort.enumPortType.PortTypeNetworked, BasePort.WhatType("127.0.0.1:5000"));
            Assert.Equal(BasePort.enumPortType.PortTypeNetworked, BasePort.WhatType("localhost"));
            Assert.Equal("127.0.0.1:5000", BasePort.CreatePort("127.0.0.1:5000").Name);
            // A host without a port gets 9100 added.
            Assert.Equal("localhost:9100", BasePort.CreatePort("localhost").Name);
            Assert.Equal("127.0.0.1:" + _printer.Device.Port, _port.Name);
            // A name under the reserved .invalid domain cannot resolve, and CreatePort returns
            // null instead of a port.
            Assert.Null(BasePort.CreatePort("no-such-printer.invalid"));
        }
    }
}
