/*
 * Wraps an IPv4 TCP client socket behind IPort. Connect creates a new socket, either with a
 * blocking connect or with a poll-based timeout when ConnectTimeout is not -1. It then starts a
 * receive loop of asynchronous 2048-byte reads, and each chunk goes to the exclusive client if one
 * is set, otherwise to DataReceived subscribers. Send starts an asynchronous send and blocks until
 * SendCallback signals a shared ManualResetEvent or 10 seconds pass. Through IPort, Open and Close
 * map to Connect and Disconnect, and string sending and polled reading are not supported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace Ralnevan.Communication.Ports
{
    public class TcpPort : BasePort, IPort
    {
		#region Constructor
        public const int DEFAULT_PORT = 9100;
        /// <summary>
        /// Size of each receive buffer, and so the largest chunk that one DataReceived event
        /// carries.
        /// </summary>
        private const int TCPRECEIVEMAX = 2048;
        public TcpPort(string host) : this(host, DEFAULT_PORT) { }
		public TcpPort(string host, int port): base()
		{
		    IPHostEntry ipHostEntry;
		    // A literal address is used as is. Otherwise the first IPv4 DNS result is taken, as
		    // the socket is IPv4, and resolution failures throw from the constructor.
		    if (!IPAddress.TryParse(host, out this._hostIp))
		    {
		        ipHostEntry = Dns.GetHostEntry(host);
		        // First throws InvalidOperationException when DNS returns no IPv4 address.
		        this._hostIp = ipHostEntry.AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);
		    }

		    // Negative port numbers fall back to DEFAULT_PORT; zero and values above 65535 are
		    // kept as given.
		    if (port < 0) port = DEFAULT_PORT;

		    this._hostPort = port;
            // The name uses the host string as given, so "myhost" with port 9100 becomes
            // "myhost:9100", while connections use the resolved address.
            this._name = string.Format("{0}:{1}", host, port.ToString());
			this.LogMessage(string.Format("#{0} {1} TCP port object created.", this._name, DateTime.Now));
        }

		public TcpPort(string host, int port, bool eventDrivenReceptionEnabled)
			: this(host, port)
		{
			this._eventDrivenReceptionEnabled = eventDrivenReceptionEnabled;
		}
		#endregion

		#region Variables

        private IPAddress _hostIp = null;
		private int _hostPort = DEFAULT_PORT;
        private String _name = null;
		private bool _eventDrivenReceptionEnabled = true;
		private Socket _socket = null;

		private List<byte> _receiveBuffer = null;
		private IAsyncResult _receiveAsyncResult = null;
		/// <summary>
		/// -1 selects a plain blocking Connect; any other value is a timeout in milliseconds passed
		/// to ConnectToserver.
		/// </summary>
		private int _connectTimeout = -1;


        private IAsyncResult _sendAsyncResult = null;
		/// <summary>
		/// Recreated by each Send and set by SendCallback; Send waits on it.
		/// </summary>
		private ManualResetEvent _sendCompleted = null;

        #endregion Variables

		#region Properties

        public int ConnectTimeout
        {
            get { return this._connectTimeout; }
            set { this._connectTimeout = value; }
        }

		#endregion Properties

		#region Operations

        public void Connect()
		{
			try
			{
                if (this._connectTimeout == -1) {
                    // Each Connect creates a new socket and does not reuse the previous one.
                    this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    this._socket.Connect(this._hostIp, this._hostPort);
                } else {
                    this._socket = ConnectToserver(new IPEndPoint(this._hostIp, this._hostPort), this._connectTimeout);
                }

				this._receiveBuffer = new List<byte>();
                AsyncState asyncState = new AsyncState(this._socket);
				// Starts the receive loop; ReceiveCallback re-arms it with the same AsyncState.
				this._receiveAsyncResult = this._socket.BeginReceive(asyncState.Buffer, 0, asyncState.Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), asyncState);
				PortEventManager.GetInstance().OnAfterPortOpen(this, new EventArgs());
			}
			catch (Exception ex)
			{
				// Every failure, including a connect timeout, reaches the caller as
				// PortCommunicationException.
				throw new PortCommunicationException(ex.Message, ex);
			}
        }

        // For asynchronous connect a connect timeout. A more common approach is to use Socket.ReceiveTimeout or Socket.SendTimeout but these only work on connected sockets. When you call Socket.Connect all bets are off and the framework throws back the underlying exception returned from connect() / WSAConnect()  
        public static Socket ConnectToserver(IPEndPoint endPoint, int timeoutMs)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Blocking = false;		// Socket.ConnectAsync is an even better option
                socket.Connect(endPoint);		// this throws a "would block" exception
                return socket;
            }
            catch (SocketException ex)
            {
                // Only the expected would-block error goes on to the wait; any other error closes
                // the socket and rethrows.
                if (ex.SocketErrorCode != SocketError.WouldBlock)
                {
                    socket.Close();
                    throw;
                }

                // Poll takes microseconds: a 3000 ms timeout becomes 3,000,000.
                int socketTimeoutMicroseconds = timeoutMs * 1000;
                // Writability within the timeout means the connection completed; otherwise the
                // socket is closed and a plain Exception is thrown.
                if (!socket.Poll(socketTimeoutMicroseconds, SelectMode.SelectWrite))
                {
                    socket.Close();
                    throw new Exception("The host failed to connect");
                }

                socket.Blocking = true;			// keeping it in non-blocking mode was causing receives to fail on mono. alternatively you can use the receive timeout
                return socket;
            }
        }

        public void Disconnect()
		{
			try
			{
				// Disconnect(false) leaves this socket unusable for reconnecting, and Connect
				// creates a fresh socket anyway.
				if (this._socket.Connected)
					this._socket.Disconnect(false);

				// The close notification is raised even when the socket was no longer connected. A
				// port that never connected has no socket and ends in PortCommunicationException.
				PortEventManager.GetInstance().OnAfterPortClose(this, new EventArgs());
			}
			catch (Exception ex)
			{
				throw new PortCommunicationException(ex.Message, ex);
			}
        }

		public bool Connected
		{
            // Returns false before the first Connect, while no socket exists.
            get { return (this._socket != null) ? this._socket.Connected : false; }
        }

		/// <summary>
		/// A zero count, the peer closing the connection, delivers nothing and ends the receive
		/// loop. Exceptions go to debug output, and that ends the receive loop too.
		/// </summary>
		private void ReceiveCallback(IAsyncResult ar)
		{
			AsyncState state = (AsyncState)ar.AsyncState;

			try
			{
				int count = state.Socket.EndReceive(ar);
				if (count > 0)
				{
					// The data is copied out of the receive buffer before delivery, because the
					// next BeginReceive reuses that same buffer.
					byte[] readData = new byte[count];
					Buffer.BlockCopy(state.Buffer, 0, readData, 0, count);
					string shortData = Encoding.ASCII.GetString(readData);

					this.LogMessage(string.Format("#{0} {1} Receive event fired (see following read for data).", this._name, DateTime.Now));
					this.LogMessage(string.Format("#{0} {1} Read data binary={2}.", this._name, DateTime.Now, string.Format("<START({1})>{0}<END>", shortData, readData.Length.ToString())));
					// Both delivery paths pass this object as sender.
					if (this._exclusiveClient == null)
						OnDataReceive(this, new DataReceiveEventArgs(readData));
					else
						this._exclusiveClient.DataRecived_callback(this, new DataReceiveEventArgs(readData));
				}

				// Re-arms only after a non-empty read on a socket that is still connected;
				// otherwise the loop stops until the next Connect.
				if (count > 0 && this._socket.Connected)
					this._receiveAsyncResult = this._socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.ToString());
			}
		}


		private event EventHandler<DataReceiveEventArgs> DataReceive;
		protected void OnDataReceive(object sender, DataReceiveEventArgs e)
		{
			if (DataReceive != null)
			{
				DataReceive(sender, e);
			}
		}

		public void Send(byte[] data)
		{
			try
			{
				// A fresh event; the previous one is released.
				if (this._sendCompleted != null)
					this._sendCompleted.Close();
				this._sendCompleted = new ManualResetEvent(false);

				// The send state wraps the caller's array directly, so the whole array is sent.
				AsyncState stateSend = new AsyncState(this._socket, data);
				this._sendAsyncResult = this._socket.BeginSend(stateSend.Buffer, 0, stateSend.Buffer.Length, SocketFlags.None, new AsyncCallback(SendCallback), stateSend);

				// The full payload is logged, not cut to a maximum length.
				string shortData = Encoding.ASCII.GetString(data);
				this.LogMessage(string.Format("#{0} {1} Send data binary={2}.", this._name, DateTime.Now, string.Format("<START({1})>{0}<END>", shortData, data.Length)));

				// If SendCallback fails, the event is never set and this wait runs the full 10
				// seconds. The timeout exception is caught below and wrapped again, so the caller
				// sees it as the inner exception of a CommunicationException.
				if (!this._sendCompleted.WaitOne(10000, false))
				{
					throw new CommunicationException("TCP socket send timeout.");
				}
			}
			catch (Exception ex)
			{
				throw new CommunicationException(ex.Message, ex);
			}
		}

		private void SendCallback(IAsyncResult ar)
		{
			AsyncState state = (AsyncState)ar.AsyncState;

			try
			{
				int count = state.Socket.EndSend(ar);
				this.LogMessage(string.Format("#{0} {1} Send completed (see above 'Send data'.).", this._name, DateTime.Now));
				// Signal that all data has been sent.
				this._sendCompleted.Set();
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.ToString());
			}
		}

		#endregion Operations

		#region Subclass

		/// <summary>
		/// Carries the socket and its buffer through BeginReceive or BeginSend as the async state
		/// object.
		/// </summary>
		private class AsyncState
		{
			public AsyncState(Socket socket)
			{
				this._socket = socket;
				// The receive variant gets a new TCPRECEIVEMAX-byte buffer for each Connect.
				this._buffer = new byte[TCPRECEIVEMAX];
			}

			public AsyncState(Socket socket, byte[] dataToSend)
			{
				this._socket = socket;
				this._buffer = dataToSend;
			}

			#region Interne variable

			private Socket _socket = null;
			private byte[] _buffer = null;

			#endregion Interne variable

			#region Eigenschaften

			public Socket Socket
			{
				get { return this._socket; }
			}

			public byte[] Buffer
			{
				get { return this._buffer; }
			}

			#endregion
		}

		#endregion

		#region IPort implementierung

		string IPort.Name
		{
			get { return this._name; }
		}

		void IPort.Open()
		{
			this.Connect();
		}

		void IPort.Close()
		{
			this.Disconnect();
		}

		bool IPort.IsOpen
		{
			get { return this.Connected; }
		}

        Guid IPort.Lock(IPortEventSink client)
        {
            return base.Lock(client);
        }

        void IPort.UnLock(Guid key)
        {
            base.UnLock(key);
        }

		void IPort.Send(string data)
		{
			// Through IPort, TCP data can only be sent as byte arrays.
			throw new NotSupportedException();
		}

		void IPort.Send(byte[] data)
		{
			this.Send(data);
		}

		byte[] IPort.Read()
		{
			// TCP reception works only through events; there is no polled read.
			throw new NotSupportedException();
		}

		event EventHandler<DataReceiveEventArgs> IPort.DataReceived
		{
			add { this.DataReceive += value; }
			remove { this.DataReceive -= value; }
		}

		string IPort.WriteLog()
		{
			return base.WriteLog();
		}

		void IPort.ClearLog()
		{
			base.ClearLog();
		}

		#endregion IPort-Impl


		#region extensions

        /// <summary>
        /// Returns the first address of any family, unlike the constructor's IPv4 filter. Returns
        /// IPAddress.None when the list is empty; DNS errors are logged and rethrown.
        /// </summary>
        public static IPAddress ResolveHostName(string hostName)
        {
            IPAddress retVal = IPAddress.None;

            try
            {
                IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(hostName);
                if (hostEntry.AddressList.Length > 0)
                    retVal = hostEntry.AddressList[0];
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                throw;
            }

            return retVal;
        }

        public static bool IsValidAddress(string tcpConnStr)
        {
            string ipAddress = null;
            int port = 0;
            // Only the success flag is used; the parsed values are discarded.
            return TryParseConnectionString(tcpConnStr, out ipAddress, out port);
        }

		public static bool TryParseConnectionString(string tcpConnStr, out string ipAddress, out int port)
		{
			ipAddress = string.Empty;
			port = -1;

			Match match = Regex.Match(tcpConnStr, "\\b(\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3})\\:*(\\d{1,5})*\\b", RegexOptions.IgnoreCase);
			if (match.Success)
			{
				ipAddress = match.Groups[1].Value;
				if ((match.Groups.Count > 2) && !string.IsNullOrEmpty(match.Groups[2].Value))
					port = int.Parse(match.Groups[2].Value);
				return true;
			}
			else
				return false;
		}
		#endregion
	}
}
