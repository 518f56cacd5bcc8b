/*
 * Serves as the common base for ports. It provides an in-memory message log that records only
 * while enabled, and an exclusive lock that pairs one client with a fresh Guid key. Static helpers
 * classify a connection string as serial, networked or unknown, and create the matching serial or
 * TCP port.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Ralnevan.Communication.Ports
{
    public abstract class BasePort
    {
        /// <summary>
        /// Lines are added only while LoggingEnabled is true.
        /// </summary>
        List<string> _log = new List<string>();

        public bool LoggingEnabled { get { return _loggingEnabled; } set { _loggingEnabled = value; } }
        bool _loggingEnabled = false;

        // Locked, as data can arrive on an event thread while the caller sends.
        public void LogMessage(string text)    { if (_loggingEnabled) lock (_log) _log.Add(text); }
        /// <summary>
        /// Each line is followed by a newline; an empty log returns an empty string.
        /// </summary>
        public string WriteLog() 
        { 
            StringBuilder sb = new StringBuilder();
            foreach (string line in _log) 
                sb.AppendLine(line); 
            return sb.ToString(); 
        }
        /// <summary>
        /// A new list replaces the old one rather than clearing it in place.
        /// </summary>
        public void ClearLog() { _log = new List<string>(); }

        protected Guid _exclusiveKey = Guid.Empty;
        protected IPortEventSink _exclusiveClient = null;


        /// <summary>
        /// A new key is issued on every call and replaces any current holder, so a key from an
        /// earlier Lock no longer unlocks.
        /// </summary>
        public Guid Lock(IPortEventSink client)
        {
            _exclusiveClient = client;
            _exclusiveKey = Guid.NewGuid();

            return _exclusiveKey;
        }

        /// <summary>
        /// Only the key from the latest Lock is accepted; any other key throws and leaves the lock
        /// as it was. While unlocked, the stored key is Guid.Empty, so passing Guid.Empty succeeds.
        /// </summary>
        public void UnLock(Guid key)
        {
            if (!(_exclusiveKey.Equals(key)))
                throw new ArgumentException("Error in key data");

            _exclusiveKey = Guid.Empty;
            _exclusiveClient = null;
        }

        #region static methods

        static public enumPortType WhatType(string addressOrName)
        {
            // Spaces are removed before matching, so "COM 3" is treated like "COM3".
            addressOrName = addressOrName.Replace(" ", "");

            // Matches "com" in any case, followed by digits and optional colons, as in COM3 or
            // com12:.
            Match m = Regex.Match(addressOrName, @"\bcom\d+:*\b", RegexOptions.IgnoreCase);
            IPAddress addr;

            if (m.Success)
                return enumPortType.PortTypeLocalPort;
            else if (TcpPort.IsValidAddress(addressOrName))
                return enumPortType.PortTypeNetworked;
            else
            {
                // Try to resolve the connection string to see if it is a dns name that we can resolve.
                addr = TcpPort.ResolveHostName(addressOrName);
                // IPAddress.None is treated as a failed resolution.
                if (addr != IPAddress.None)
                    return enumPortType.PortTypeNetworked;
            }

            return enumPortType.PortTypeUnknown;
        }

        /// <summary>
        /// Returns null when the string is unrecognised or when constructing the port throws; such
        /// exceptions are only written to debug output.
        /// </summary>
        static public IPort CreatePort(string connStr)
        {
            IPort port = null;

            try
            {
                switch (WhatType(connStr))
                {
                    case enumPortType.PortTypeLocalPort:
                        port = new SerialPort(connStr);
                        break;
                    case enumPortType.PortTypeNetworked:
                        string hostname = null;
                        int portNumber = 0;
                        // A host-and-port form is tried first; otherwise the whole connection
                        // string is handed to TcpPort.
                        if (TcpPort.TryParseConnectionString(connStr, out hostname, out portNumber))
                            port = new TcpPort(hostname, portNumber);
                        else
                            port = new TcpPort(connStr);
                        break;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.ToString());
            }

            return port;
        }

        public enum enumPortType
        {
            PortTypeUnknown,
            PortTypeLocalPort,
            PortTypeNetworked,
        }

        #endregion
    }
}
