/*
 * Downloads a remote file to a local path over a port. It first runs a Lua script through a
 * LuaExecute transaction and reads the file length from the reply. It then queues one open
 * transaction, enough read transactions to cover that length, and one close transaction, and
 * executes them in that order. Each read reply is appended to a freshly created local file. The
 * progress callback first receives the negated length, then the running byte count after each
 * transaction, and can cancel through its ref flag. Failures go to the error callback and are
 * rethrown.
 */
using System;
using System.Collections.Generic;

using System.Diagnostics;
using System.Text.RegularExpressions;

using Ralnevan.Communication.Ports;
using Ralnevan.Communication.Protocol;
using System.IO;
using Ralnevan.Communication.ScriptedCommands;


namespace Ralnevan.Communication
{
    /// <summary>
    /// Holds only the paths and the port; nothing is sent until one of the Start overloads runs.
    /// </summary>
    public class Download : ITask, IProgressInfo
    {
        private string _remotePath = null;
        private string _localPath = null;
        private IPort _port = null;

        public Download(string remotePath, string localPath, IPort port)
        {
            _remotePath = remotePath;
            _localPath = localPath;
            _port = port;
        }

        /// <summary>
        /// All three Start overloads call DownloadFile and differ only in which callbacks they
        /// pass; the transfer rate it returns is discarded.
        /// </summary>
        public void Start()
        {
            DownloadFile(_localPath, _remotePath, _port, null, null);
        }

        public void Start(CommManager.ProgressCallback progressCallback)
        {
            DownloadFile(_localPath, _remotePath, _port, progressCallback, null);
        }

        public void Start(CommManager.ProgressCallback progressCallback, CommManager.ErrorCallback errorCallback)
        {
            DownloadFile(_localPath, _remotePath, _port, progressCallback, errorCallback);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. If the order were reversed, the
        /// backslash added before a quote would itself be doubled. For example, a'b becomes a\'b,
        /// which is safe inside the single-quoted Lua literal built below.
        /// </summary>
        private static string EscapeLuaString(string text)
        {
            if (text == null)
                return text;

            return text.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Returns the transfer rate as bytes times 8 divided by elapsed milliseconds. The
        /// stopwatch covers only the queued open, read and close transactions, not the length
        /// query.
        /// </summary>
        private int DownloadFile(string local, string remote, IPort port,
            CommManager.ProgressCallback progressCallback, CommManager.ErrorCallback errorCallback)
        {
            int bytesTransferred = 0;
            var cancel = false;

            var watch = new Stopwatch();

            try
            {
                List<Transaction> transactions = new List<Transaction>();
                // With DataMaxLength at 997, each read asks for at most 996 bytes.
                int maxReadNumOneTransfer = Message.DataMaxLength - 1;


                // The helper opens the port only if it is closed, and closes it on dispose only in
                // that case.
                using (PortOpenHelper openPort = new PortOpenHelper(port))
                {
                    Stopwatch lengthWatch = new Stopwatch();
                    lengthWatch.Start();

                    int fileLength = 0;
                    {   // Get file length
                        // The escaped remote path is wrapped in single quotes so the script
                        // receives it as a Lua string argument.
                        Transaction getFileLengthTxn = new Transaction(new Message(Message.enumCommand.cmdLuaExecute, new GetFileInfo(string.Format("'{0}'", EscapeLuaString(remote))).ToString()));
                        getFileLengthTxn.Execute(_port);
                    
                        // A failed size query throws the transaction's error, so no empty local
                        // file is written.
                        if (getFileLengthTxn.Success)
                        {
                            string reply = getFileLengthTxn.Reply;

                            // The reply must contain a date-like a/b/c token, a time-like h:m:s
                            // token and a number, separated by whitespace; group 3 is taken as the
                            // size.
                            Match m = Regex.Match(reply, @"(\d+/\d+/\d+)\s+(\d+:\d+:\d+)\s+(\d+)");
                            if (!m.Success)
                                throw new CommunicationException("Missing remote file length.");

                            // A size larger than int.MaxValue makes int.Parse throw, and that
                            // exception reaches the catch below.
                            fileLength = int.Parse(m.Groups[3].Value);
                        }
                        else
                            throw getFileLengthTxn.Exception;
                    }

                    lengthWatch.Stop();
                    Debug.WriteLine(lengthWatch.ElapsedMilliseconds);

                    // If there is a progress call back report the file length as a negative number of bytes
                    if (progressCallback != null)
                        progressCallback(fileLength * -1, ref cancel);

                    // Queue transactions
                    // Open
                    transactions.Add(new Transaction(Message.CommandFileOpen(remote, Message.enumFileMode.Read_FileMode)));

                    int offset = 0;
                    while (offset < fileLength)                                      // Read                 
                    {
                        // Each read takes the smaller of 996 and the bytes still left. For
                        // example, a length of 2500 yields reads of 996, 996 and 508. A length of
                        // 0 queues no reads, so only the open and close are sent.
                        int readNum = (maxReadNumOneTransfer < (fileLength - offset))?maxReadNumOneTransfer:(fileLength - offset);
                        transactions.Add(new Transaction(Message.CommandFileRead(-1, readNum)));
                        offset += readNum;
                    }

                    transactions.Add(new Transaction(Message.CommandFileClose(-1)));   // Close

                    // Open the local file.
                    if (File.Exists(local))
                        File.Delete(local);

                    // Any existing file is deleted first because CreateNew throws if the file
                    // already exists. The local file is created only after the length query has
                    // succeeded.
                    using (FileStream fs = File.Open(local, FileMode.CreateNew, FileAccess.Write))
                    {
                        watch.Start();
                        // Transactions run strictly in queue order, so the open precedes every
                        // read and the close comes last.
                        foreach (Transaction t in transactions)
                        {
                            t.Execute(port);

                            if (t.Success)
                            {
                                // Only read replies carry file bytes; the open and close replies
                                // are checked for success and then ignored.
                                if (t.ReplyCmd == Message.enumCommand.cmdFileRead)
                                {
                                    byte[] buf = t.ReplyBytes;
                                    fs.Write(buf, 0, buf.Length);
                                    // The rate calculation below multiplies by 8 to get bits.
                                    bytesTransferred += buf.Length;
                                }
                            }
                            else
                            {
                                // The first failing transaction stops the loop. Any bytes already
                                // written remain in the local file.
                                throw t.Exception;
                            }

                            // If there is a progress call back report number of bytes
                            if (progressCallback != null)
                            {
                                // The callback runs after every transaction, including the open
                                // and close, so the same count can be reported more than once.
                                progressCallback(bytesTransferred, ref cancel);
                            }

                            // handle break
                            if (cancel)
                                throw new System.ApplicationException("User break");
                        }
                    }                        
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());

                // Error back
                if (errorCallback != null)
                    errorCallback(local, remote, ex);

                // The exception is rethrown with its original stack after logging and the error
                // callback.
                throw;
            }
            finally
            {
                // Stopping here also covers the failure path, although the rate below is computed
                // only when no exception escapes.
                watch.Stop();
            }
            int rate = 0;
            // For example, 2500 bytes in 100 ms gives 2500 × 8 / 100 = 200. A zero elapsed time
            // leaves the rate at 0 instead of dividing by zero.
            if (watch.ElapsedMilliseconds > 0)
                rate = (int)((bytesTransferred * 8) / watch.ElapsedMilliseconds);
            return rate;
        }
    }
}
