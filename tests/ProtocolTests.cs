/*
 * Pins down the byte format of protocol frames and how Transaction parses replies. A frame is
 * "#!", a two-letter command and a three-digit decimal data length. When there is data, four hex
 * digits of CRC16 and the data itself follow. TransactionTests feed canned replies through a port
 * that answers synchronously, so reply splitting, leading noise, binary data, device errors and
 * timeouts are tested without a connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ralnevan.Communication.Ports;
using Ralnevan.Communication.Protocol;
using Xunit;

namespace Tests
{
    public class MessageTests
    {
        /// <summary>
        /// Message converts to its frame bytes through an explicit cast.
        /// </summary>
        private static string Frame(Message m) { return Encoding.UTF8.GetString((byte[])m); }

        [Fact]
        public void FrameHasHeaderLengthAndCrcOfTheData()
        {
            byte[] data = Encoding.UTF8.GetBytes("r_a.txt");
            string crc = new Crc16().ComputeChecksum(data).ToString("X4");
            // Read mode prefixes the name with "r_", which gives 7 data bytes and hence the length
            // 007.
            Assert.Equal("#!FO007" + crc + "r_a.txt", Frame(Message.CommandFileOpen("a.txt", Message.enumFileMode.Read_FileMode)));
            // The CRC16/CCITT check value (reflected, initial 0).
            Assert.Equal(0x2189, new Crc16().ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void EmptyDataHasNoCrc()
        {
            Assert.Equal("#!MV000", Frame(Message.CommandRequestVersion()));
            Assert.Equal("#!LE000", Frame(Message.CommandLuaExecute(null)));
        }

        [Fact]
        public void FileModesArePrefixedToTheName()
        {
            Assert.EndsWith("w_/x", Frame(Message.CommandFileOpen("/x", Message.enumFileMode.Write_FileMode)));
            Assert.EndsWith("a+/x", Frame(Message.CommandFileOpen("/x", Message.enumFileMode.AppendPlus_FileMode)));
        }

        [Fact]
        public void HandlesAndLengthsAreChecked()
        {
            // The handle comes first, then the length padded to three digits: -1 with 996 gives
            // "-1996", and 5 with 12 gives "5012".
            Assert.EndsWith("-1996", Frame(Message.CommandFileRead(-1, 996)));
            Assert.EndsWith("5012", Frame(Message.CommandFileRead(5, 12)));
            Assert.EndsWith("99ab", Frame(Message.CommandFileWrite(99, Encoding.ASCII.GetBytes("ab"))));
            // Handles above 99 are refused, as are zero-length reads and writes longer than
            // DataMaxLength. -1 is accepted as a handle.
            Assert.Throws<ArgumentException>(() => Message.CommandFileWrite(100, new byte[1]));
            Assert.Throws<ArgumentException>(() => Message.CommandFileWrite(-1, new byte[Message.DataMaxLength + 1]));
            Assert.Throws<ArgumentException>(() => Message.CommandFileRead(-1, 0));
            Assert.Throws<ArgumentException>(() => Message.CommandFileClose(100));
            // The three-digit length field caps a script at 999 characters.
            Assert.StartsWith("#!LE999", Frame(Message.CommandLuaExecute(new string('x', 999))));
            Assert.Throws<ArgumentException>(() => Frame(Message.CommandLuaExecute(new string('x', 1000))));
        }
    }

    /// <summary>
    /// Transaction's reply analysis, with replies fed by a port that answers each frame sent.
    /// </summary>
    public class TransactionTests
    {
        /// <summary>
        /// Send delivers every chunk, in order, to the receive callback of the client held in
        /// BasePort's _exclusiveClient, and does so before it returns. The reply therefore arrives
        /// as if it were split across several reads. The DataReceived event is never used.
        /// </summary>
        private class FeedPort : BasePort, IPort
        {
            private readonly string[] _chunks;
            public FeedPort(params string[] chunks) { _chunks = chunks; }
            public string Name { get { return "feed"; } }
            public bool IsOpen { get; private set; }
            public void Open() { IsOpen = true; }
            public void Close() { IsOpen = false; }
            public void Send(string data) { throw new NotSupportedException(); }
            public void Send(byte[] data)
            {
                foreach (string chunk in _chunks)
                    _exclusiveClient.DataRecived_callback(this, new DataReceiveEventArgs(Encoding.UTF8.GetBytes(chunk)));
            }
            public byte[] Read() { throw new NotSupportedException(); }
            public event EventHandler<DataReceiveEventArgs> DataReceived { add { } remove { } }
        }

        private static Transaction Run(Message m, params string[] chunks)
        {
            Transaction t = new Transaction(m);
            // 500 is the wait passed to Execute before it gives up.
            t.Execute(new FeedPort(chunks), 500);
            return t;
        }

        [Fact]
        public void ReplyInTwoChunksIsJoined()
        {
            // The split falls inside the length field: "#!FW" + "003" + CRC "ABCD" + data "003".
            Transaction t = Run(Message.CommandFileWrite(-1, new byte[3]), "#!FW00", "3ABCD003");
            Assert.True(t.Success);
            Assert.Equal("003", t.Reply);
            Assert.Equal(Message.enumCommand.cmdFileWrite, t.ReplyCmd);
            Assert.Equal(0xABCD, t.ReplyCrc);
        }

        [Fact]
        public void NoiseBeforeTheHeaderIsSkipped()
        {
            Assert.Equal("003", Run(Message.CommandFileWrite(-1, new byte[3]), "\r\n", "#!FW003ABCD003").Reply);
            // Noise in the same chunk as the header is skipped as well.
            Assert.Equal(new byte[] { (byte)'a', 0, (byte)'b' }, Run(Message.CommandFileRead(-1, 3), "xx#!FR0060000003a\0b").ReplyBytes);
        }

        [Fact]
        public void FileReadKeepsTheBytes()
        {
            // The reply data is a three-digit count followed by that many raw bytes, so the
            // embedded zero byte survives: "003" then a, 0, b, six bytes in all.
            Transaction t = Run(Message.CommandFileRead(-1, 3), "#!FR0060000003", "a\0b");
            Assert.True(t.Success);
            Assert.Equal(new byte[] { (byte)'a', 0, (byte)'b' }, t.ReplyBytes);
        }

        [Fact]
        public void DeviceErrorGivesTransactionException()
        {
            // The data is "-1ENOENT", 8 bytes. A leading -1 marks failure, and the rest becomes
            // the exception message.
            Transaction t = Run(Message.CommandFileOpen("/x", Message.enumFileMode.Read_FileMode), "#!FO0080000-1ENOENT");
            Assert.False(t.Success);
            Assert.IsType<TransactionException>(t.Exception);
            Assert.Equal("ENOENT", t.Exception.Message);
        }

        [Fact]
        public void NoReplyTimesOut()
        {
            // No chunks means no reply, so Execute throws once its wait runs out.
            Assert.Throws<TimeoutException>(() => Run(Message.CommandUser("")));
        }
    }
}
