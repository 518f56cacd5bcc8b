/*
 * Sends commands to a remote endpoint over an IPort by wrapping Message objects in Transaction
 * objects and running them on the port. File uploads read a local file into blocks of
 * Message.DataMaxLength bytes. Each block becomes a file-write transaction between a file-open and
 * a file-close, and the whole list runs inside one PortOpenHelper scope while progress goes to a
 * caller callback. A batch upload chains single-file uploads and uses two shared fields to add the
 * bytes of files already sent to each file's own progress. The remaining methods send Lua scripts
 * to query files, free space and card state, to format, and to log a user in with an optional
 * challenge-response callback.
 */
using System;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Ralnevan.Communication.Ports;
using Ralnevan.Communication.Protocol;

namespace Ralnevan.Communication
{
    /// <summary>
    /// Keeps one port for its lifetime; most instance methods run their transactions on it, and the
    /// static overloads take a port argument instead.
    /// </summary>
    public class CommManager
    {
        private IPort _port = null;
        /// <summary>
        /// Filled by _port_DataReceived with each chunk the port raises.
        /// </summary>
        private List<byte[]> _received = null;
        /// <summary>
        /// Only the two Execute overloads pass this timeout; every other call uses
        /// Transaction.Execute(port) without one.
        /// </summary>
        private int _transactionTimeOut = 10000;    //ms

        /// <summary>
        /// Byte count of files already finished in the running batch, which
        /// FileProgressCallbackMethod adds to the current file's progress.
        /// </summary>
        private int _batchProgress = 0;
        /// <summary>
        /// The caller's batch callback, kept only while a batch transfer runs so that
        /// FileProgressCallbackMethod can forward to it.
        /// </summary>
        private ProgressCallback _progressCallbackMethod = null;


        public CommManager(IPort port)
        {
            _received = new List<byte[]>();
            _port = port;
            // The handler stays subscribed for as long as the port lives; nothing here removes it.
            _port.DataReceived += _port_DataReceived;
        }

        public IPort PortObject { get { return _port; } }

        private void _port_DataReceived(object sender, DataReceiveEventArgs e)
        {
            _received.Add(e.Data);
        }

        public void Execute(Transaction t)
        {
            t.Execute(_port, _transactionTimeOut);
        }

        public string Execute(ScriptedCommands.ScriptCommandBase s)
        {
            // The script's ToString() text is the whole payload; a failed transaction throws its
            // own exception, and a successful one returns the reply text.
            Transaction t = new Transaction(new Message(Message.enumCommand.cmdLuaExecute, s.ToString()));
            t.Execute(_port,_transactionTimeOut);
            if (!t.Success)
                throw t.Exception;
            return t.Reply;
        }

        public int TransferFile(IEnumerable<TransferParameters> fileBatch, ProgressCallback progressCallbackMethod)
        {
            return TransferFile(fileBatch, progressCallbackMethod, null);
        }

        /// <summary>
        /// Enumerates fileBatch twice, first to total the lengths and then to send, so the sequence
        /// must yield the same items both times. The return value is the average of the per-file
        /// speeds from UploadFile.
        /// </summary>
        public int TransferFile(IEnumerable<TransferParameters> fileBatch, ProgressCallback progressCallbackMethod, ErrorCallback errorCallback)
        {
            int loopCounter = 0;
            long speedSum = 0;
            bool cancel = false;

            try
            {
                // Reset on every call because these fields are shared with
                // FileProgressCallbackMethod and would otherwise carry over from an earlier batch.
                _batchProgress = 0;
                _progressCallbackMethod = progressCallbackMethod;
                int totalBytes = 0;
                foreach (TransferParameters tp in fileBatch)
                    totalBytes += tp.Length;

                // The total is sent negated to mark the start, in the same way as the per-file
                // start signal. A cancel set here stops the batch before the first file.
                if (progressCallbackMethod != null) progressCallbackMethod(totalBytes * -1, ref cancel);    //Negative value indicates start of load
                if (cancel)
                    throw new ApplicationException("User break");

                // Keeps the port open across all files; each single-file TransferFile call nests
                // its own PortOpenHelper inside this one.
                using (PortOpenHelper ph = new PortOpenHelper(_port))
                {
                    foreach (TransferParameters file in fileBatch)
                    {
                        // Per-file progress goes through FileProgressCallbackMethod rather than
                        // straight to the caller, so the values arrive offset by _batchProgress.
                        speedSum += TransferFile(file, FileProgressCallbackMethod, errorCallback);
                        _batchProgress += file.Length;
                        // A cancel set in this callback stops the batch before the next file.
                        if (progressCallbackMethod != null) progressCallbackMethod(_batchProgress, ref cancel);
                        if (cancel)
                            throw new ApplicationException("User break");
                        loopCounter++;
                    }
                }
                // Final report of the positive total marks completion; a cancel set at this point
                // has no effect.
                if (progressCallbackMethod != null) progressCallbackMethod(totalBytes, ref cancel);
            }
            catch (System.TimeoutException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                Debug.WriteLine(exc.ToString());
                throw exc;
            }
            finally
            {
                // Cleared even when an exception escapes, so no later call forwards to this
                // batch's callback.
                _progressCallbackMethod = null;
            }

            // Average speed over the batch: three files at 400, 300 and 200 give 900 / 3 = 300. An
            // empty batch returns 0.
            return (loopCounter > 0) ? (int)(speedSum / loopCounter) : 0;
        }

        /// <summary>
        /// Drops each file's negative start signal and zero values, so the caller sees only rising
        /// batch totals. Example: with 1000 bytes of earlier files done and 300 bytes into the
        /// current one, the caller gets 1300.
        /// </summary>
        private void FileProgressCallbackMethod(int value, ref bool cancel)
        {
            if (value > 0)
            {
                if (_progressCallbackMethod != null) _progressCallbackMethod(_batchProgress + value, ref cancel);
            }
        }

        public int TransferFile(TransferParameters ftDesc, ProgressCallback progressCallback)
        {
            return TransferFile(ftDesc, progressCallback, null);
        }

        /// <summary>
        /// Returns 0 without touching the port when the descriptor is null or its local file does
        /// not exist; otherwise it returns the speed from UploadFile.
        /// </summary>
        public int TransferFile(TransferParameters ftDesc, ProgressCallback progressCallback, ErrorCallback errorCallback)
        {
            int speed = 0;
            if (ftDesc == null)
                return speed;

            if (!File.Exists(ftDesc.LocalPath))
                return speed;

            try
            {
                using (PortOpenHelper ph = new PortOpenHelper(_port))
                {
                    speed = UploadFile(ftDesc.LocalPath, ftDesc.RemotePath, _port, progressCallback, errorCallback);
                }
            }
            catch (System.TimeoutException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                Debug.WriteLine(exc.ToString());
                throw;
            }
            return speed;
        }

        private int UploadFile(string local, string remote, IPort port,ProgressCallback progressCallback)
        {
            return UploadFile(local, remote, port, progressCallback,null);
        }

        /// <summary>
        /// Returns the upload speed as bits per millisecond. When errorCallback is given, failures
        /// are passed to it instead of being thrown, and a speed is still computed.
        /// </summary>
        private int UploadFile(string local, string remote, IPort port, ProgressCallback progressCallback, ErrorCallback errorCallback)
        {
            bool cancel = false;
            int sendLength = 0;
            Stopwatch watch = new Stopwatch();
            string tempPath = null;
            
            try
            {
                #region Try to open the file
                try
                {
                    // File.Open without a share argument asks for exclusive access, so this probe
                    // fails while another handle has the file open; the data is then copied to a
                    // temp file, which is read instead.
                    using (var fs = File.Open(local, FileMode.Open, FileAccess.Read)) { }
                }
                catch
                {
                    tempPath = Path.GetTempFileName();
                    File.Copy(local, tempPath, true);
                }
                #endregion

                #region Create list of transaction
                // All transactions are built in memory before the port is opened: one open, one
                // write per block, then one close.
                List<Transaction> transactionList = new List<Transaction>();
                transactionList.Add(new Transaction(Message.CommandFileOpen(remote, Message.enumFileMode.Write_FileMode)));

                int blockLength = Message.DataMaxLength;

                try
                {
                    using (FileStream fs = File.Open((tempPath != null) ? tempPath : local, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        sendLength = (int)fs.Length;
                        // The negated file length signals the start of this file, as in the batch
                        // method.
                        if (progressCallback != null) progressCallback(sendLength * -1, ref cancel);    //Negative value indicates start of load

                        byte[] data = new byte[blockLength];
                        int numBytesToRead = 0;
                        // The loop stops after the first short read. Example: 2.5 blocks give
                        // three writes; an exact multiple ends with a zero-byte read that adds
                        // nothing; an empty file gives only the open and the close.
                        do
                        {
                            numBytesToRead = fs.Read(data, 0, data.Length);

                            if (numBytesToRead > 0)
                            {
                                byte[] dataToSend = new byte[numBytesToRead];
                                // Each block gets its own array because data is reused by the next
                                // read.
                                Buffer.BlockCopy(data, 0, dataToSend, 0, numBytesToRead);
                                transactionList.Add(new Transaction(Message.CommandFileWrite(-1, dataToSend)));
                            }
                        }
                        while (numBytesToRead == blockLength);
                    }

                }
                catch (Exception exc)
                {
                    Debug.WriteLine(exc.ToString());
                    throw;
                }
                transactionList.Add(new Transaction(Message.CommandFileClose(-1)));
                #endregion

                using (PortOpenHelper portHelper = new PortOpenHelper(port))
                {

                    int progress = 0;
                    watch.Start();
                    // Runs in list order; a failure throws before the later transactions run,
                    // including the close.
                    foreach (Transaction t in transactionList)
                    {
                        t.Execute(port);
                        
                        if (t.Success)
                        {
                            if (t.ReplyCmd == Message.enumCommand.cmdFileWrite)
                            {
                                // Progress is the sum of the byte counts the remote side reports
                                // for each write; a non-numeric reply throws FormatException,
                                // which the outer catch handles.
                                progress += int.Parse(t.Reply);
                            }
                        }
                        else
                        {
                            // Attaches the transaction's message text under the "info" key so the
                            // error carries what was sent.
                            t.Exception.Data.Add("info", t.MessageText);
                            throw t.Exception;
                        }

                        if (progressCallback != null){
                            // Called after every transaction, including the open and the close,
                            // which report an unchanged count.
                            progressCallback(progress, ref cancel);
                        }

                        if (cancel)
                            throw new ApplicationException("User break");
                    }//foreach (Transaction t in transactionList)       

                }//using
            }
            catch (Exception exc)
            {
                Debug.WriteLine(exc.ToString());
                // With an error callback the exception is reported and swallowed, so execution
                // continues to the speed calculation; without one it is rethrown.
                if (errorCallback != null)
                    errorCallback(local, remote, exc);
                else
                    throw;
            }
            finally
            {
                // The temp copy is deleted whether the upload succeeds or fails.
                if (tempPath != null)
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
            }

            //Calculate speed
            int speed = 0;
            // Bits divided by milliseconds, i.e. kilobits per second. Example: 50,000 bytes in 400
            // ms gives 400,000 / 400 = 1000. Zero elapsed time throws DivideByZeroException, which
            // is caught and leaves speed at 0.
            try { speed = (sendLength * 8) / ((int)watch.ElapsedMilliseconds); }
            catch { }
            return speed;
        }
        
        public void ChangeUser(string user)
        {
            this.ChangeUser(user, null, null);
        }

        /// <summary>
        /// Let's out printer know who I am. Check if this user need authentification...
        /// </summary>
        /// <param name="user">User name</param>
        /// <param name="password">User password</param>
        /// <param name="passwordChallengeCallback">Called if password is needed</param>
        [Obsolete("Change to call static impl")]
        public void ChangeUser(string user, string password, PasswordChallengeDelegate passwordChallengeCallback)
        {
            if (string.IsNullOrEmpty(user))
                throw new ArgumentException("User must contain a user name.");
            
            // A null, empty or "user", "manager" or "admin" reply ends the login. Any other reply
            // is taken as a challenge and given to the callback with the password, and the
            // callback's answer is sent back in a second transaction.
            Transaction t = new Transaction(Message.CommandUser(user));
            t.Execute(_port);
            if (t.Success)
            {
                switch (t.Reply)
                {
                    case null:
                    case "":
                    case "user":
                    case "manager":
                    case "admin":
                        return;
                    default:
                        //he used PIN only for login.
                        if (passwordChallengeCallback == null)
                            throw new CommunicationException("Missing password challenge callback.");

                        string response = passwordChallengeCallback(password, t.Reply);

                        t = new Transaction(Message.CommandReplyChallenge(response));
                        t.Execute(_port);
                        if (t.Success)
                        {
                            return;
                        }
                        else
                            throw t.Exception;
                }
            }
            else
                throw t.Exception;
        }

        /// <summary>
        /// Let's out printer know who I am. Check if this user need authentification...
        /// </summary>
        /// <param name="port">Port to communicate with the printer</param>
        /// <param name="user">User name</param>
        /// <param name="password">User password</param>
        /// <param name="passwordChallengeCallback">Called if password is needed</param>
        public static void ChangeUser(IPort port, string user, string password, PasswordChallengeDelegate passwordChallengeCallback)
        {
            if (string.IsNullOrEmpty(user))
                throw new ArgumentException("User must contain a user name.");

            // Same exchange as the instance overload, but on the port passed in, so it works
            // without a CommManager.
            Transaction t = new Transaction(Message.CommandUser(user));
            t.Execute(port);
            if (t.Success)
            {
                switch (t.Reply)
                {
                    case null:
                    case "":
                    case "user":
                    case "manager":
                    case "admin":
                        return;
                    default:
                        //he used PIN only for login.
                        if (passwordChallengeCallback == null)
                            throw new CommunicationException("Missing password challenge callback.");

                        string response = passwordChallengeCallback(password, t.Reply);

                        t = new Transaction(Message.CommandReplyChallenge(response));
                        t.Execute(port);
                        if (t.Success)
                        {
                            return;
                        }
                        else
                            throw t.Exception;
                }
            }
            else
                throw t.Exception;
        }

        public string CurrentUser()
        {
            string sUser = null;
            // Sending a user command with an empty name returns the current user; a failed
            // transaction returns null.
            Transaction t = new Transaction(Message.CommandUser(""));
            t.Execute(_port);
            if (t.Success)
            {
                sUser = t.Reply;
            }
            return sUser;
        }

        public static string CurrentUser(IPort port)
        {
            string sUser = null;
            // Same query as the instance method, on the given port.
            Transaction t = new Transaction(Message.CommandUser(""));
            t.Execute(port);
            if (t.Success)
            {
                sUser = t.Reply;
            }
            return sUser;
        }

        private static string EscapeLuaString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // Backslashes are doubled first so that the backslashes added before quotes are not
            // doubled again. Example: a'b becomes a\'b. Null or empty input is returned unchanged.
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        public bool FileExists(string path)
        {
            bool exists = false;
            // The path is placed inside single quotes in the script. A non-empty printed name
            // means the path exists; an empty reply or a failed transaction gives false.
            Transaction t = new Transaction(Message.CommandLuaExecute(string.Format("print(fs.stat('{0}').name)", EscapeLuaString(path))));
            t.Execute(_port);
            if (t.Success)
            {
                exists = (!string.IsNullOrEmpty(t.Reply));
            }
            return exists;
        }

        public string Files(string path)
        {
            string sReply = null;
            // Returns the raw listing text, or null when the transaction fails.
            Transaction t = new Transaction(Message.CommandLuaExecute(string.Format("ls('{0}','rl')", EscapeLuaString(path))));
            t.Execute(_port);
            if (t.Success)
            {
                sReply = t.Reply;
            }
            return sReply;
        }

        public bool IsCardInserted()
        {
            bool cardInserted = false;
            try
            {
                Transaction t = new Transaction(Message.CommandLuaExecute(@"print(fs.devInfo('/card').free>0)"));
                t.Execute(_port);
                if (t.Success)
                {
                    // bool.Parse ignores case; any exception here, parse failures included, is
                    // logged and gives false.
                    cardInserted = bool.Parse(t.Reply.Trim());
                }
            }
            catch (Exception exc)
            {
                Debug.WriteLine(exc.ToString());
            }
            return cardInserted;
        }

        public void Format(string path)
        {
            try
            {
                // The script prints the errno name for fs.format's second result, and success
                // requires a reply starting with ESUCCESS, ignoring case.
                Transaction t = new Transaction(Message.CommandLuaExecute(string.Format("a,b=fs.format('{0}') print(errno[b])", EscapeLuaString(path))));
                t.Execute(_port);
                if (t.Success)
                {
                    if (!t.Reply.StartsWith("ESUCCESS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        LuaCommunicationException up = new LuaCommunicationException(t.Reply.Trim());
                        // Frame 0 is the current method, so "location" records this method's name,
                        // and "path" records the requested path.
                        string methodName = new StackTrace().GetFrame(0).GetMethod().Name;
                        up.Data.Add("location", methodName);
                        up.Data.Add("path", path);                        
                        throw up;
                    }
                }
                else
                    throw t.Exception;
            }
            catch (LuaCommunicationException ex)
            {
                throw ex;
            }
            catch (Exception exc)
            {
                // Other failures, including timeouts, are logged and reach the caller too.
                Debug.WriteLine(exc.ToString());
                throw;
            }
        }

        public int Free(string path)
        {
            int free = 0;
            try
            {
                // A failed transaction whose Exception is null falls through and returns 0 rather
                // than -1.
                Transaction t = new Transaction(Message.CommandLuaExecute(@"print(fs.devInfo('" + EscapeLuaString(path) + "').free)"));
                t.Execute(_port);
                if (t.Success)
                {
                    // -1 means the reply could not be read as a number; a timeout or a failed
                    // transaction gives -1 as well.
                    if (!int.TryParse(t.Reply.Trim(), out free))
                    {
                        Debug.WriteLine(string.Format("Free( {0} ) - reply: {1}", path, t.Reply));
                        return - 1;
                    }
                }
                else if (t.Exception != null)
                {
                    Debug.WriteLine("t.Exception: " + t.Exception.Message + "\r\nStackTrace: " + t.Exception.StackTrace);
                    return -1;
                }
            }
            catch (System.TimeoutException ex)
            {
                Debug.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                return -1;
            }
            catch (Exception exc)
            {
                Debug.WriteLine(exc.ToString());
                Debug.WriteLine(exc.Message + "\r\n" + exc.StackTrace);
                throw exc;
            }

            Debug.WriteLine("Free memory on TH2: " + free.ToString());
            return free;
        }

        #region Inner classes
        /// <summary>
        /// Parameters needed for transfer one file
        /// </summary>
        public class TransferParameters
        {
            /// <summary>
            /// Defaults to ToPrinter through _direction; the upload code here does not read it.
            /// </summary>
            public enum EnumTransferDirection 
            {
                ToPrinter,
                FromPrinter,
            }
            
            //Temporary file or link to file
            private bool _tempFile = false;

            //Source
            private string _localPath = null;
            //Destination
            private string _remotePath = null;

            /// <summary>
            /// Byte length of the local file, used for the batch totals and the start signal.
            /// </summary>
            private int _length = 0;
            
            private Exception _error = null;
            private EnumTransferDirection _direction = EnumTransferDirection.ToPrinter;


            /// <summary>
            /// Writes the bytes to a new temp file, which becomes the upload source.
            /// </summary>
            public TransferParameters(byte[] dataForRemoteFile,string remotePath)
            {
                try
                {
                    _remotePath = remotePath;
                    _localPath = Path.GetTempFileName();
                    File.WriteAllBytes(_localPath, dataForRemoteFile);
                    _tempFile = true;
                    _length = dataForRemoteFile.Length;
                }
                catch (Exception exc) { throw exc; }
            }

            /// <summary>
            /// File.WriteAllText writes UTF-8 by default, so the length is read back from disk to
            /// get bytes, not characters. Example: a one-character string "é" gives 2.
            /// </summary>
            public TransferParameters(string dataForRemoteFile, string remotePath)
            {
                try
                {
                    _remotePath = remotePath;
                    _localPath = Path.GetTempFileName();
                    File.WriteAllText(_localPath, dataForRemoteFile);
                    _tempFile = true;
                    _length = (int)new FileInfo(_localPath).Length;
                }
                catch (Exception exc) { throw exc; }
            }

            public TransferParameters(FileInfo localPath, string remotePath)
            {
                // Debug.Assert runs only in debug builds; in release builds a missing file makes
                // FileInfo.Length throw FileNotFoundException.
                Debug.Assert(File.Exists(localPath.FullName));

                try
                {
                    _tempFile = false;
                    _remotePath = remotePath;
                    _localPath = localPath.FullName;
                    _length = (int)new FileInfo(_localPath).Length;
                }
                catch (Exception exc) { throw exc; }
            }

            /// <summary>
            /// Runs only when the garbage collector finalizes the object, so a temp file stays on
            /// disk until then.
            /// </summary>
            ~TransferParameters()
            {
                try
                {
                    if (_tempFile)
                        File.Delete(_localPath);
                }
                catch (Exception exc)
                {
                    Debug.WriteLine(exc.ToString());
                }
            }

            #region Properties
            public string LocalPath { get { return _localPath;} }
            public string RemotePath{ get { return _remotePath;} }
            public int Length { get { return _length; } }
            
            public Exception Error { get { return _error; } }
            public EnumTransferDirection Direction
            {
                get { return _direction; }
                set { _direction = value; }
            }

            #endregion
        }
        #endregion

        /// <summary>
        /// Receives the local and remote paths of the failed upload along with the exception.
        /// </summary>
        public delegate void ErrorCallback(string local, string remote, Exception exc);
        /// <summary>
        /// A negative value announces a start along with its byte total, and a positive value gives
        /// bytes done so far; setting cancel to true stops the transfer with an
        /// ApplicationException.
        /// </summary>
        public delegate void ProgressCallback(int value, ref bool cancel);
        /// <summary>
        /// Receives the caller's password and the challenge reply, and returns the response string
        /// to send back.
        /// </summary>
        public delegate string PasswordChallengeDelegate(string password, string salt);
    }
}
