/*
 * Runs one request-reply exchange with a device over an IPort. Execute locks and opens the port,
 * sends the message bytes, and blocks on a ManualResetEvent until the reply is recognised or the
 * timeout passes. Incoming chunks arrive through the IPortEventSink callback and are accumulated
 * in _receivedBytes. Each time, ReceptionAnalysis re-parses the whole buffer against a "#!" header
 * and the patterns built by Message.CreateExpectedReply. When a frame is complete, it fills the
 * reply fields or an exception and sets the event. Callers read Success, Reply, ReplyBytes,
 * ReplyCmd, ReplyCrc and Exception only after Execute returns.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using Ralnevan.Communication.Ports;

namespace Ralnevan.Communication.Protocol
{
    /// <summary> Класс, представляющий единичную транзакцию общения по интерфейсу с устройством</summary>
    public class Transaction : IPortEventSink
    {
        /// <summary>
        /// In milliseconds, so 10 seconds; used by the Execute overload that takes no timeout.
        /// </summary>
        const int DEFAULT_REPLY_TIMEOUT = 10000;
        /// <summary>Сообщение в клиенто-серверной архитектуре</summary>
        private Message _message = null;
        /// <summary>
        /// ReceptionAnalysis uses index 0 as the success pattern: group 1 is a hex CRC, group 2 the
        /// payload, and, for file reads, group 3 the data. Index 1, if present, is the error
        /// pattern.
        /// </summary>
        private string[] _expectedReplies = null; // набор возможных ответов

        private bool _success = false;
        /// <summary>Ответное сообщение</summary>
        private string _reply = null;
        private byte[] _replyBytes = null;
        /// <summary>
        /// Stays cmdNone unless a success frame with a payload is stored.
        /// </summary>
        private Message.enumCommand _replyCmd = Message.enumCommand.cmdNone;
        private int _replyCrc = 0;
        private Exception _exception = null;

        /// <summary>
        /// Created anew in each Execute, set by ReceptionAnalysis on a recognised success or error
        /// frame, and closed in Execute's finally.
        /// </summary>
        private ManualResetEvent _replyNotification = null;
        /// <summary>
        /// Collects every non-empty chunk from the callback, so each analysis sees all bytes
        /// received so far, starting from the first.
        /// </summary>
        private List<byte> _receivedBytes = new List<byte>();
        private StringBuilder _receivedStr = new StringBuilder();
        private object _isRunning = new object();

        #region constructors

        public Transaction(Message message)
        {
            _message = message;
            _expectedReplies = Message.CreateExpectedReply(message); // заполняем возможный ответ
        }

        /// <summary>
        /// Leaves _message and _expectedReplies null, so MessageText and Execute need a transaction
        /// built from a Message.
        /// </summary>
        public Transaction() { }

        #endregion

        #region Транзакт интерфейс
        //
        // A public read-only Message Text property
        //
        public string MessageText
        {
            get { return _message.ToString(); }
        }

        /// <summary>Транзакт выполнен успешно?</summary>
        public bool Success
        {
            get { return _success; }
        }

        /// <summary>Ответ устройства</summary>
        public string Reply
        {
            get { return _reply; }
        }

        /// <summary>Ответ устройства</summary>
        public byte[] ReplyBytes
        {
            get { return _replyBytes; }
        }

        public Message.enumCommand ReplyCmd
        {
            get { return _replyCmd; }
        }

        public int ReplyCrc
        {
            get { return _replyCrc; }
        }

        public Exception Exception
        {
            get { return _exception; }
        }
        #endregion

        #region Transaction management
        public void Execute(IPort port)
        {
            Execute(port, DEFAULT_REPLY_TIMEOUT);
        }
        
        /// <summary>
        /// PortOpenHelper is disposed at the end of the using block, after the wait. An error frame
        /// also sets the event, so Execute then returns normally. The caller must check Success and
        /// Exception rather than rely on a throw.
        /// </summary>
        public void Execute(IPort port, int timeoutMilliseconds)
        {
            Guid guid = Guid.Empty;
            try
            {
                // The lock keeps other transactions off the port until UnLock in finally. If Lock
                // throws, guid stays Guid.Empty and there is nothing to unlock.
                guid = port.Lock(this);
                using (PortOpenHelper poh = new PortOpenHelper(port))
                {
                    _replyNotification = new ManualResetEvent(false);
                    port.Send((byte[])_message);

                    /* ждем, пока не дождемся подтверждения приема, превышения интервала времени ожидания */
                    bool waitSuccess = _replyNotification.WaitOne(timeoutMilliseconds, false);
                    if (!waitSuccess)
                    {
                        // Only a reply that never matched, or never completed, ends up here.
                        throw new TimeoutException(_message.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the timeout, is written to debug output and then passed
                // to the caller.
                System.Diagnostics.Debug.WriteLine(ex.ToString());
                throw ex;
            }
            finally
            {
                if (guid != Guid.Empty)
                    port.UnLock(guid);
                // Null when opening the port failed before the event was created.
                if (_replyNotification != null)
                    _replyNotification.Close();
            }
        }
        #endregion



        /// <summary>
        /// Analysis runs on a snapshot array of the whole buffer. EndInvoke waits for it to finish,
        /// so the callback returns only after the chunk has been analysed.
        /// </summary>
        void IPortEventSink.DataRecived_callback(object sender, DataReceiveEventArgs e)
        {
            byte[] data = e.Data;
            if (data.Length > 0)
            {
                _receivedBytes.AddRange(data);
                AnalyseDelegate checkInputData = new AnalyseDelegate(ReceptionAnalysis);
                IAsyncResult ar = checkInputData.BeginInvoke(_receivedBytes.ToArray(), null, null);
                checkInputData.EndInvoke(ar);
            }
        }

        /// <summary>Анализ возвращаемых данных</summary>
        /// <remarks>Данный метод вызывается каждый раз при поступлении на ком-порт чего-либо и анализирует поступившую информацию.</remarks>
        /// <param name="data">Данные порта</param>
        private void ReceptionAnalysis(byte[] data)
        {
            // Once Execute has closed the handle, late data is ignored.
            if (!_replyNotification.SafeWaitHandle.IsClosed)
            {
                try
                {
                    string buf = Encoding.UTF8.GetString(data);
                    // Header: "#!", a two-letter command id, then a three-digit count; for example
                    // "#!FR012".
                    Match match = Regex.Match(buf, @"#!([A-Z]{2})([0-9A-F]{3})", RegexOptions.Singleline);
                    if(match.Success)
                    {
                        string commandId = match.Groups[1].Value;
                        Message.enumCommand command = Message.TranslateCmd(commandId);
                        int count = (command != Message.enumCommand.cmdLuaExecuteExt) ?
                        int.Parse(match.Groups[2].Value) : int.Parse(match.Groups[2].Value, System.Globalization.NumberStyles.HexNumber);
                            
                        // The frame, from its header on, must total count + 11 bytes; bytes before
                        // the header are skipped. A shorter buffer returns here and is analysed
                        // again once more data has come into _receivedBytes. Example: header
                        // "#!XX012" needs 23 bytes; for cmdLuaExecuteExt, "012" is hex 18, so 29.
                        if (count > 0 && count != data.Length - match.Index - 11)
                            return;
                            
                        int crc = 0;
                        // The success pattern is matched from the header on, so any bytes in front
                        // of the header cannot affect it.
                        Match m = Regex.Match(buf.Substring(match.Index), _expectedReplies[0], RegexOptions.Singleline);
                        if (m.Success)
                        {
                            // A zero count means the header alone is the whole reply, so no reply
                            // fields are stored.
                            if (count == 0)
                            {
                                _success = true;
                                _replyNotification.Set();
                                return;
                            }

                            // Group 2 must run exactly to the end of the buffer. Example: with
                            // count 5, and group 2 starting 6 bytes past the header in a buffer
                            // that has 11 bytes from the header on, 11 - 6 = 5 passes.
                            if (count == data.Length - match.Index - m.Groups[2].Index)
                            {
                                int bytesFinished = m.Groups[2].Value.Length;
                                // count - bytesRemained equals the length of group 2, so the
                                // Substring calls below take all of group 2.
                                int bytesRemained = count - bytesFinished;
                                int payloadIndex = match.Index + m.Groups[2].Index;

                                // The CRC is read as hex; for example "1F" gives 31.
                                if (m.Groups.Count > 1)
                                    crc = int.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);

                                if (m.Groups.Count > 2)
                                {
                                    if (_replyNotification.SafeWaitHandle.IsClosed) return;
                                    switch (command)
                                    {
                                        case Message.enumCommand.cmdFileRead:
                                            // For file reads, group 2 is a decimal byte count and
                                            // group 3 holds the data. That many raw bytes are
                                            // copied starting at group 3, for example 4 bytes for
                                            // "4".
                                            int lenReqRead = Int32.Parse(m.Groups[2].Value);
                                            byte[] payload = new byte[lenReqRead];
                                            if (m.Groups.Count > 3)
                                            {
                                                int start_index = match.Index + m.Groups[3].Index;
                                                lock (_receivedBytes)
                                                {
                                                    Buffer.BlockCopy(data, start_index, payload, 0, lenReqRead);    
                                                }
                                                _replyBytes = payload;
                                                _reply = m.Groups[3].Value;
                                                _replyCmd = Message.TranslateCmd(commandId);
                                                _replyCrc = crc;
                                                _success = true;
                                                _replyNotification.Set();
                                                return;
                                            }
                                            break;
                                        case Message.enumCommand.cmdFileWrite:
                                            // Group 2 becomes the text reply, and every byte from
                                            // group 2 to the end of the buffer is copied as
                                            // ReplyBytes.
                                            if (m.Groups[2].Length >= count - bytesRemained)
                                            {
                                                _reply = m.Groups[2].Value.Substring(0, (count - bytesRemained));
                                                int bytesLeft = data.Length - payloadIndex;
                                                byte[] responsePayload = new byte[bytesLeft];
                                                lock (_receivedBytes)
                                                {
                                                    Buffer.BlockCopy(data, payloadIndex, responsePayload, 0, bytesLeft);
                                                    
                                                }
                                                _replyBytes = responsePayload;
                                                _replyCmd = Message.TranslateCmd(commandId);
                                                _replyCrc = crc;
                                                _success = true;
                                                _replyNotification.Set();
                                                return;
                                            }
                                            break;
                                        default:
                                            // Same handling as cmdFileWrite: the text of group 2,
                                            // and the raw bytes from group 2 to the end.
                                            if (m.Groups[2].Length >= count - bytesRemained)
                                            {
                                                _reply = m.Groups[2].Value.Substring(0, (count - bytesRemained));
                                                int bytesLeft = data.Length - payloadIndex;
                                                byte[] responsePayload = new byte[bytesLeft];
                                                lock (_receivedBytes)
                                                {
                                                    Buffer.BlockCopy(data, payloadIndex, responsePayload, 0, bytesLeft);
                                                    
                                                }
                                                _replyBytes = responsePayload;
                                                _replyCmd = Message.TranslateCmd(commandId);
                                                _replyCrc = crc;
                                                _success = true;
                                                _replyNotification.Set();
                                                return;
                                            }
                                            break;
                                    }
                                }
                            }
                            else
                                return;

                            // Reached when the success pattern matched but no case stored a reply,
                            // for example a file read with no group 3. The throw is caught below
                            // and only logged, so Execute keeps waiting.
                            throw new CommunicationException("Unexpected execution!");
                        }

                        // The success pattern did not match, so the frame is treated as an error
                        // reply.
                        string errMsg = "Undefined error";
                        // The error pattern is tried only when the count is non-zero and a second
                        // pattern exists; otherwise the message stays "Undefined error".
                        if (count > 0 && _expectedReplies.Length >= 2) // проверяем на наличие кодов ошибок
                        {
                            Match m2 = Regex.Match(buf.Substring(match.Index), _expectedReplies[1], RegexOptions.Singleline);
                            if (m2.Success)
                            {
                                if (m2.Groups.Count > 1)
                                    crc = int.Parse(m2.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);

                                // For "US" replies with two groups, the error text is in group 2;
                                // other error replies carry it in group 3.
                                if (m2.Groups.Count == 3 && commandId == "US")
                                {
                                    errMsg = m2.Groups[2].Value;
                                }
                                else if (m2.Groups.Count > 3)
                                {
                                    errMsg = m2.Groups[3].Value;
                                }
                            }
                        }

                        // Setting the event lets Execute return normally, with the failure
                        // reported through Exception.
                        _success = false;
                        _exception = new TransactionException(errMsg);
                        _replyNotification.Set();
                        return;
                    }
                    // No header yet. The throw is caught below and the event stays unset, so the
                    // next chunk triggers another analysis of the whole buffer.
                    throw new TransactionException("Undefined error.");
                }
                catch (Exception ex)
                {
                    // Errors during analysis are logged only; Execute learns of nothing and ends
                    // by timeout unless a later chunk completes the frame.
                    System.Diagnostics.Debug.WriteLine(ex.ToString());
                }
            }
        }
        
        /// <summary>
        /// Lets the callback run ReceptionAnalysis through BeginInvoke and EndInvoke.
        /// </summary>
        private delegate void AnalyseDelegate(byte[] data);
    }
}
