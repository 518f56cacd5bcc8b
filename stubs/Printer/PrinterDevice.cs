// Stand-in of the printer, which is a device and is not rebuilt here. It answers, over TCP on
// 127.0.0.1, the frames that Ralnevan.Communication sends (file open/write/read/close, Lua
// execution, user login) from a folder that plays the printer's file system, and answers the
// discovery request of Ralnevan.Communication.Network.ClientScanner over UDP. Every reply is
// computed from the frame and the folder.
//
// Printer.exe [--port N] [--user NAME:ROLE[:PASSWORD]]... [--card-size BYTES]
//             [--mac AA:BB:CC:DD:EE:FF] [--name DESCRIPTION] FOLDER
// Remote /a/b is FOLDER/a/b; /card is FOLDER/card, and without that folder no card is inserted.
// A user with a password gets a nonce; US then takes lowercase hex SHA-256 of UTF-8 nonce+password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MoonSharp.Interpreter;
using Ralnevan.Communication.Network;
using Ralnevan.Communication.Ports;
using Ralnevan.Communication.Protocol;

namespace Printer
{
    public class PrinterDevice
    {
        private class User { public string Role; public string Password; }

        private static readonly Dictionary<int, string> Errno = new Dictionary<int, string>
        {
            { 0, "ESUCCESS" }, { 1, "EPERM" }, { 2, "ENOENT" }, { 5, "EIO" }, { 9, "EBADF" }, { 13, "EACCES" }, { 19, "ENODEV" },
        };

        private readonly string _root;
        private readonly int _requestedPort = TcpPort.DEFAULT_PORT;
        private readonly long _cardSize = 64L * 1024 * 1024;
        private readonly byte[] _mac = { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
        private readonly string _description = "Printer";
        private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
        private readonly object _state = new object();

        // Device state, kept across connections.
        private string _currentUser;
        private string _pendingUser;
        private string _nonce;
        private FileStream _openFile;
        private int _openHandle;

        private TcpListener _listener;
        private UdpClient _discovery;

        public PrinterDevice(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": _requestedPort = int.Parse(args[++i]); break;
                    case "--card-size": _cardSize = long.Parse(args[++i]); break;
                    case "--name": _description = args[++i]; break;
                    case "--mac": _mac = args[++i].Split(':').Select(b => Convert.ToByte(b, 16)).ToArray(); break;
                    case "--user":
                        string[] parts = args[++i].Split(new[] { ':' }, 3);
                        _users[parts[0]] = new User { Role = parts.Length > 1 ? parts[1] : "user", Password = parts.Length > 2 ? parts[2] : null };
                        break;
                    default: _root = Path.GetFullPath(args[i]); break;
                }
            }
            if (_root == null)
                throw new ArgumentException("The printer's folder is missing.");
        }

        /// <summary>The TCP port it listens on, once started (--port 0 picks a free one).</summary>
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            PrinterDevice printer = new PrinterDevice(args);
            printer.Start();
            Console.WriteLine("Printer stand-in on 127.0.0.1:{0}, files in {1}", printer.Port, printer._root);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
            _listener.Start();
            Background(AcceptLoop);
            try
            {
                _discovery = new UdpClient(new IPEndPoint(IPAddress.Any, ClientScanner.DiscoveryPort));
                Background(DiscoveryLoop);
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("Discovery is off: " + ex.Message);
            }
        }

        public void Stop()
        {
            _listener.Stop();
            if (_discovery != null)
                _discovery.Close();
            lock (_state)
                CloseFile();
        }

        private static void Background(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        #region TCP frames

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    Background(() => Serve(client));
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // stopped
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] header;
                    while ((header = ReadExact(stream, 7)) != null && header[0] == '#' && header[1] == '!')
                    {
                        string command = Encoding.ASCII.GetString(header, 2, 2);
                        int length = int.Parse(Encoding.ASCII.GetString(header, 4, 3));
                        byte[] data = new byte[0];
                        if (length > 0 && (ReadExact(stream, 4) == null || (data = ReadExact(stream, length)) == null))
                            break;
                        byte[] reply;
                        lock (_state)
                            reply = Handle(command, data);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException)
                {
                    // connection closed
                }
            }
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;
            return buffer;
        }

        private static byte[] Frame(string command, byte[] data)
        {
            List<byte> frame = new List<byte>(Encoding.ASCII.GetBytes(string.Format("#!{0}{1:D3}", command, data.Length)));
            if (data.Length > 0)
            {
                frame.AddRange(Encoding.ASCII.GetBytes(string.Format("{0:X4}", new Crc16().ComputeChecksum(data))));
                frame.AddRange(data);
            }
            return frame.ToArray();
        }

        private static byte[] Frame(string command, string text)
        {
            return Frame(command, Encoding.UTF8.GetBytes(text));
        }

        private byte[] Handle(string command, byte[] data)
        {
            string text = Encoding.UTF8.GetString(data);
            switch (command)
            {
                case "FO": return Frame(command, OpenFile(text.Substring(0, 2), text.Substring(2)));
                case "FW": return Frame(command, WriteFile(data));
                case "FR": return Frame(command, ReadFile(text));
                case "FC": return Frame(command, HandleMatches(text) == text.Length && _openFile != null ? CloseFile() : "-1EBADF");
                case "LE":
                    byte[] output = Encoding.UTF8.GetBytes(RunLua(text));
                    return Frame(command, output.Take(999).ToArray());
                case "UR": return Frame(command, ChangeUser(text));
                case "US": return Frame(command, ReplyChallenge(text));
                default: return Frame(command, "-1ENOSYS");
            }
        }

        #endregion

        #region Files

        private string Local(string remote)
        {
            return Path.Combine(_root, remote.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        private static string ErrorWord(Exception ex)
        {
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return "ENOENT";
            if (ex is UnauthorizedAccessException) return "EACCES";
            return "EIO";
        }

        private string OpenFile(string mode, string remote)
        {
            CloseFile();
            string path = Local(remote);
            try
            {
                switch (mode)
                {
                    case "r_": _openFile = new FileStream(path, FileMode.Open, FileAccess.Read); break;
                    case "w_": _openFile = new FileStream(path, FileMode.Create, FileAccess.Write); break;
                    case "a_": _openFile = new FileStream(path, FileMode.Append, FileAccess.Write); break;
                    case "r+": _openFile = new FileStream(path, FileMode.Open, FileAccess.ReadWrite); break;
                    case "w+": _openFile = new FileStream(path, FileMode.Create, FileAccess.ReadWrite); break;
                    case "a+": _openFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite); _openFile.Seek(0, SeekOrigin.End); break;
                    default: return "-1EINVAL";
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return "-1" + ErrorWord(ex);
            }
            _openHandle = _openHandle % 99 + 1;
            return _openHandle.ToString("D2");
        }

        /// <summary>
        /// The length of the handle prefix in text ("-1" or the open file's handle), or -1.
        /// </summary>
        private int HandleMatches(string text)
        {
            if (text.StartsWith("-1")) return 2;
            string handle = _openHandle.ToString();
            return text.StartsWith(handle) ? handle.Length : -1;
        }

        private byte[] WriteFile(byte[] data)
        {
            int prefix = HandleMatches(Encoding.ASCII.GetString(data, 0, Math.Min(2, data.Length)));
            if (prefix < 0 || _openFile == null || !_openFile.CanWrite)
                return Encoding.ASCII.GetBytes("-01EBADF");
            _openFile.Write(data, prefix, data.Length - prefix);
            return Encoding.ASCII.GetBytes((data.Length - prefix).ToString("D3"));
        }

        private byte[] ReadFile(string text)
        {
            int prefix = HandleMatches(text);
            if (prefix < 0 || prefix + 3 != text.Length || _openFile == null || !_openFile.CanRead)
                return Encoding.ASCII.GetBytes("-01EBADF");
            byte[] buffer = new byte[int.Parse(text.Substring(prefix))];
            int count = _openFile.Read(buffer, 0, buffer.Length);
            return Encoding.ASCII.GetBytes(count.ToString("D3")).Concat(buffer.Take(count)).ToArray();
        }

        private string CloseFile()
        {
            if (_openFile != null)
                _openFile.Dispose();
            _openFile = null;
            return "00";
        }

        #endregion

        #region Users

        private string ChangeUser(string name)
        {
            _pendingUser = null;
            if (name.Length == 0)
                return _currentUser ?? "";
            User user;
            if (_users.TryGetValue(name, out user) && user.Password == null)
            {
                _currentUser = name;
                return user.Role;
            }
            // A password is asked for, and of an unknown user too, so names cannot be probed.
            _pendingUser = name;
            _nonce = Guid.NewGuid().ToString("N");
            return _nonce;
        }

        private string ReplyChallenge(string response)
        {
            User user;
            bool accepted = _pendingUser != null && _users.TryGetValue(_pendingUser, out user) && user.Password != null
                && response == Hash(user.Password, _nonce);
            if (accepted)
                _currentUser = _pendingUser;
            _pendingUser = null;
            return accepted ? "" : "EACCES";
        }

        private static string Hash(string password, string nonce)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(nonce + password)).Select(b => b.ToString("x2")));
        }

        #endregion

        #region Lua

        private string RunLua(string code)
        {
            StringBuilder output = new StringBuilder();
            Script script = new Script(CoreModules.Preset_SoftSandbox);
            script.Options.DebugPrint = s => output.Append(s).Append('\n');
            Table fs = new Table(script);
            fs["stat"] = DynValue.NewCallback((c, a) => Stat(script, a[0].String));
            fs["devInfo"] = DynValue.NewCallback((c, a) => DevInfo(script, a[0].String));
            fs["format"] = DynValue.NewCallback((c, a) => Format(a[0].String));
            script.Globals["fs"] = fs;
            Table errno = new Table(script);
            foreach (KeyValuePair<int, string> e in Errno)
                errno.Set(DynValue.NewNumber(e.Key), DynValue.NewString(e.Value));
            script.Globals["errno"] = errno;
            script.Globals["ls"] = DynValue.NewCallback((c, a) => Ls(a[0].String, a.Count > 1 && !a[1].IsNil() ? a[1].String : "", output));
            try
            {
                script.DoString(code);
            }
            catch (InterpreterException ex)
            {
                Console.Error.WriteLine("Lua error: " + ex.DecoratedMessage);
            }
            return output.ToString();
        }

        private static DynValue Failure(string word)
        {
            return DynValue.NewTuple(DynValue.Nil, DynValue.NewString(word));
        }

        private DynValue Stat(Script script, string remote)
        {
            string path = Local(remote ?? "");
            bool isDir = Directory.Exists(path);
            if (!isDir && !File.Exists(path))
                return Failure("ENOENT");
            DateTime modified = isDir ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path);
            Table st = new Table(script);
            st["name"] = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            st["size"] = isDir ? 0 : new FileInfo(path).Length;
            st["date"] = modified.ToString("yyyy'/'MM'/'dd");
            st["time"] = modified.ToString("HH:mm:ss");
            st["isdir"] = isDir;
            return DynValue.NewTable(st);
        }

        private DynValue DevInfo(Script script, string device)
        {
            string path = Local(device ?? "");
            if (!Directory.Exists(path))
                return Failure("ENODEV");
            long used = new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            Table info = new Table(script);
            info["size"] = _cardSize;
            info["free"] = Math.Max(0, _cardSize - used);
            return DynValue.NewTable(info);
        }

        private DynValue Format(string device)
        {
            string path = Local(device ?? "");
            if (!Directory.Exists(path))
                return DynValue.NewTuple(DynValue.False, DynValue.NewNumber(19));
            CloseFile();
            DirectoryInfo dir = new DirectoryInfo(path);
            foreach (FileInfo file in dir.GetFiles())
                file.Delete();
            foreach (DirectoryInfo sub in dir.GetDirectories())
                sub.Delete(true);
            return DynValue.NewTuple(DynValue.True, DynValue.NewNumber(0));
        }

        /// <summary>
        /// Prints the entries under remote, a line each: its remote path (folders end in '/'), with
        /// its size first for flag 'l'; 'r' goes into the folders.
        /// </summary>
        private DynValue Ls(string remote, string flags, StringBuilder output)
        {
            string path = Local(remote ?? "");
            if (!Directory.Exists(path))
                return Failure("ENOENT");
            foreach (string entry in Directory.GetFileSystemEntries(path).OrderBy(e => e, StringComparer.Ordinal))
            {
                bool isDir = Directory.Exists(entry);
                string name = remote.TrimEnd('/') + "/" + Path.GetFileName(entry);
                if (flags.Contains('l'))
                    output.Append(isDir ? 0 : new FileInfo(entry).Length).Append(' ');
                output.Append(name).Append(isDir ? "/" : "").Append('\n');
                if (isDir && flags.Contains('r'))
                    Ls(name, flags, output);
            }
            return DynValue.True;
        }

        #endregion

        #region Discovery

        private void DiscoveryLoop()
        {
            try
            {
                while (true)
                {
                    IPEndPoint sender = null;
                    byte[] request = _discovery.Receive(ref sender);
                    if (Encoding.ASCII.GetString(request) != ClientScanner.DiscoveryRequest)
                        continue;
                    byte[] reply = DiscoveryReply(sender.Address);
                    if (reply != null)
                        _discovery.Send(reply, reply.Length, sender);
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // stopped
            }
        }

        /// <summary>
        /// MAC, then the IP, mask and gateway of this machine's address on the sender's subnet,
        /// then the description.
        /// </summary>
        private byte[] DiscoveryReply(IPAddress sender)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = ni.GetIPProperties();
                foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
                        continue;
                    byte[] address = unicast.Address.GetAddressBytes(), mask = unicast.IPv4Mask.GetAddressBytes(), other = sender.GetAddressBytes();
                    if (Enumerable.Range(0, 4).Any(i => (address[i] & mask[i]) != (other[i] & mask[i])))
                        continue;
                    GatewayIPAddressInformation gateway = properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                    return _mac.Concat(address).Concat(mask).Concat((gateway != null ? gateway.Address : IPAddress.Any).GetAddressBytes())
                        .Concat(Encoding.UTF8.GetBytes(_description)).ToArray();
                }
            }
            return null;
        }

        #endregion
    }
}
