/*
 * Wraps a System.IO.Ports serial port behind IPort, and logs each open, close, timeout change,
 * send and read through the base log. Outgoing payloads are cut to 50 characters in the log. The
 * constructor subscribes to the framework's receive, error and pin events. With event-driven
 * reception on (the default), each receive event reads the waiting bytes and hands them either to
 * the exclusive client or to DataReceived subscribers, and IPort.Read refuses to run. With it off,
 * received data stays in the driver buffer until IPort.Read pulls it. GetPortNames lists COM ports
 * of present devices through SetupAPI, restricted to two USB device ID prefixes.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Ralnevan.Utils;

#endregion Using

namespace Ralnevan.Communication.Ports
{
	/// <summary>
	/// Communications to the the serial ports.
	/// </summary>
	public class SerialPort : BasePort, IPort
	{
		#region Constructor
		public SerialPort(string portName)
			: base()
		{
			this.LogMessage(string.Format("#{0} {1} Serial port object created.", portName, DateTime.Now));
			this._portName = portName;
			this._port = new System.IO.Ports.SerialPort(portName);
			// A threshold of 1 makes the framework raise DataReceived as soon as any byte arrives.
			this._port.ReceivedBytesThreshold = 1;
			this._port.DataReceived += new SerialDataReceivedEventHandler(_port_DataReceived);
			this._port.ErrorReceived += new SerialErrorReceivedEventHandler(_port_ErrorReceived);
			this._port.PinChanged += new SerialPinChangedEventHandler(_port_PinChanged);
		}

		public SerialPort(string portName, bool eventDrivenReceptionEnabled)
			: this(portName)
		{
			// Runs after the one-argument constructor, so the handlers are already attached; this
			// flag only decides what the receive handler and IPort.Read do.
			this._eventDrivenReceptionEnabled = eventDrivenReceptionEnabled;
		}
		#endregion

		#region Variables

		private bool _eventDrivenReceptionEnabled = true;
		private System.IO.Ports.SerialPort _port = null;
		private string _portName = null;
		/// <summary>
		/// Maximum number of characters or bytes of an outgoing payload that is copied into a log
		/// line.
		/// </summary>
		private int _logDataMaxLength = 50;

		#endregion Variables

		#region Properties

		public bool EventDrivenReceptionEnabled
		{
			get { return this._eventDrivenReceptionEnabled; }
			set { this._eventDrivenReceptionEnabled = value; }
		}

		/// <summary>
		/// Gets portnames for currently connected serialports, with added exeption handling.
		/// </summary>
		/// <returns>An array of string containing port names</returns>
		public static string[] GetPortNames()
		{
			// An empty array is the fallback when the enumeration throws; the exception is
			// swallowed.
			string[] arPortNames = new string[0];
			try
			{
				arPortNames = GetPrinterPortNames().ToArray();
			}
			catch (Exception)
			{
			}

			return arPortNames;
		}

		/// <summary>
		/// Enumerates present devices of all classes. For devices whose instance ID starts with one
		/// of two fixed USB prefixes (compared case-insensitively), it takes the COM name from the
		/// friendly name. Returns an empty list when the device list cannot be obtained.
		/// </summary>
		private static List<string> GetPrinterPortNames()
		{

			int deviceEnumRet;

			List<String> portList = new List<string>();

			// always call with DIGCF_ALLCLASSES
			IntPtr deviceInfoSet = Win32DeviceMgmt.SetupDiGetClassDevsEx(
										IntPtr.Zero, null, IntPtr.Zero,
										Win32DeviceMgmt.DIGCF_ALLCLASSES | Win32DeviceMgmt.DIGCF_PRESENT,
											IntPtr.Zero, null, IntPtr.Zero);

			if (deviceInfoSet == IntPtr.Zero)
			{
				System.Diagnostics.Debug.WriteLine("Failed to get device information list");

				return portList;
			}


			int count = 0;
			while (true)
			{

				Win32DeviceMgmt.SP_DEVINFO_DATA deviceInfoData = new Win32DeviceMgmt.SP_DEVINFO_DATA();

				// Size of structure, according to MSDN, necessary.
				if (IntPtr.Size == 8)
					deviceInfoData.cbSize = 32;
				else
					deviceInfoData.cbSize = 28;

            	deviceInfoData.ClassGuid = Guid.Empty;
				deviceInfoData.DevInst = 0;
				deviceInfoData.Reserved = UIntPtr.Zero;


				deviceEnumRet = Win32DeviceMgmt.SetupDiEnumDeviceInfo(deviceInfoSet, count, ref deviceInfoData);
				if (deviceEnumRet == 0)
				{
					// error occured or no more entries
					int lastError = Win32DeviceMgmt.GetLastError();
					if (lastError == Win32DeviceMgmt.ERROR_NO_MORE_FILES)
					{
						break;
					}

					// Any enumeration error other than end-of-list skips this index and tries the
					// next one.
					count++;
					continue;
				}

				// get class name
				string className = Win32DeviceMgmt.GetClassNameFromGuid(deviceInfoData.ClassGuid);
				// get device instance ID
				string devInstanceId = Win32DeviceMgmt.GetDeviceInstanceId(deviceInfoSet, deviceInfoData);

				// Captures a trailing "(COMn)" that follows a space: for example, a friendly name
				// "Serial Device (COM7)" gives the group "COM7", which is stored as "com7".
				Regex r = new Regex(".? \\((COM\\d+)\\)$");

				// find COM Ports
				if (devInstanceId.ToUpper().StartsWith("USB\\VID_0828&PID_0094".ToUpper()) ||
				    devInstanceId.ToUpper().StartsWith("USB\\VID_0828&PID_0116".ToUpper()))
				{
					// get friendly name
					byte[] friendlyName = new byte[1024];
					uint dataType;
					uint sz;
					if (Win32DeviceMgmt.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, Win32DeviceMgmt.SPDRP_FRIENDLYNAME, out dataType, friendlyName, 1024, out sz))
					{
						// sz is the byte length including the two-byte UTF-16 null terminator, so
						// subtracting 2 drops that terminator before decoding.
						var name = System.Text.Encoding.Unicode.GetString(friendlyName, 0, (int) sz - 2);
						var port = "";
						if (r.IsMatch(name))
						{
							port = r.Match(name).Groups[1].Value;
							portList.Add(port.ToLower());
						}

						System.Diagnostics.Debug.WriteLine("Name: " + name);
						System.Diagnostics.Debug.WriteLine("Port: " + port);
						System.Diagnostics.Debug.WriteLine("-----------------------");
					}
				}
				count++;
			}


			// The device list is freed only on this end-of-list path; the early return above
			// happens when no list was created.
			Win32DeviceMgmt.SetupDiDestroyDeviceInfoList(deviceInfoSet);
			return portList;
		}

		#endregion Properties

		#region Interface IPort

		void IPort.Open()
		{
			this.Open();
		}

		void IPort.Close()
		{
			this.Close();
		}

		/// <summary>
		/// Maps the interface event onto the private DataReceive event, so IPort consumers join the
		/// same handler list that OnDataReceive raises.
		/// </summary>
		event EventHandler<DataReceiveEventArgs> IPort.DataReceived
		{
			add { DataReceive += value; }
			remove { DataReceive -= value; }
		}

		byte[] IPort.Read()
		{
			// Both reception paths read from the same driver buffer, so polling is refused while
			// the event handler is consuming data.
			if (this._eventDrivenReceptionEnabled) throw new ApplicationException("Can't use read when receive on event is active.");

			int bufferSize = this._port.ReadBufferSize;
			byte[] buffer = new byte[bufferSize];

			// Reads at most one driver buffer's worth of data, then trims the result to the bytes
			// actually read.
			int count = this.Read(buffer, 0, bufferSize);

			byte[] retVal = new byte[count];
			Buffer.BlockCopy(buffer, 0, retVal, 0, count);

			return retVal;
		}

		void IPort.Send(string data)
		{
			this.Send(data);
		}

		void IPort.Send(byte[] data)
		{
			this.Send(data);
		}

		bool IPort.IsOpen
		{
			get { return this.IsOpen; }
		}

		string IPort.Name
		{
			get
			{
				// Returns the name passed to the constructor, not a value read back from the
				// framework port.
				return this._portName;
			}
		}

		Guid IPort.Lock(IPortEventSink client)
		{
			return base.Lock(client);
		}

		void IPort.UnLock(Guid key)
		{
			base.UnLock(key);
		}

		void IPort.ClearLog()
		{
			base.ClearLog();
		}

		#endregion Interface IPort

		#region Operations

		public void Open()
		{
			// An UnauthorizedAccessException from the framework is converted to
			// PortCommunicationException; other exceptions propagate.
			try
			{
				this._port.Open();

				this.LogMessage(string.Format("#{0} {1} Open ({2}).", this._portName, DateTime.Now, string.Format("read timeout={0}, write timeout={1}", this._port.ReadTimeout, this._port.WriteTimeout)));
				// The open notification is raised only after a successful open.
				PortEventManager.GetInstance().OnAfterPortOpen(this, new EventArgs());
			}
			catch (UnauthorizedAccessException ex)
			{
				throw new PortCommunicationException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		public void Close()
		{
			try
			{
				// Closing a port that is already closed does nothing and raises no close
				// notification.
				if (this._port.IsOpen)
				{
					// Waits in 50 ms steps until the output buffer is drained, so queued data is
					// sent before closing; the wait has no upper bound.
					while (this._port.BytesToWrite > 0)
					{
						System.Threading.Thread.Sleep(50);
						this.LogMessage(string.Format("#{0} {1} Close waitloop.", this._portName, DateTime.Now));
					}

					this._port.Close();
					this.LogMessage(string.Format("#{0} {1} Close.", this._portName, DateTime.Now));
					PortEventManager.GetInstance().OnAfterPortClose(this, new EventArgs());
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		public int WriteTimeout
		{
			get { return this._port.WriteTimeout; }
			set
			{
				// Setting the same value again writes nothing to the port and no log line.
				if (this._port.WriteTimeout != value)
				{
					this._port.WriteTimeout = value;
					this.LogMessage(string.Format("#{0} {1} Write timeout set={2}.", this._portName, DateTime.Now, value.ToString()));
				}
			}
		}

		internal void Write(string text)
		{
			this._port.Write(text);
			// Logs only the first 50 characters but reports the full length: a 120-character text
			// logs 50 characters with "(120)".
			string shortData = text.Substring(0, text.Length > _logDataMaxLength ? _logDataMaxLength : text.Length);
			this.LogMessage(string.Format("#{0} {1} Write string={2}.", this._portName, DateTime.Now, string.Format("<START({1})>{0}<END>", shortData, text.Length.ToString())));

		}

		internal void Write(byte[] buffer, int offset, int count)
		{
			this._port.Write(buffer, offset, count);
			// The log copy is always _logDataMaxLength bytes long, so a shorter payload leaves
			// trailing zero bytes in the decoded log string.
			byte[] shortBuffer = new byte[_logDataMaxLength];
			Buffer.BlockCopy(buffer, offset, shortBuffer, 0, count > _logDataMaxLength ? _logDataMaxLength : count);

			string shortData = Encoding.ASCII.GetString(shortBuffer);
			this.LogMessage(string.Format("#{0} {1} Write binary={2}.", this._portName, DateTime.Now, string.Format("<START({1})>{0}<END>", shortData, count.ToString())));
		}

		public int ReadTimeout
		{
			get { return this._port.ReadTimeout; }
			set
			{
				// The same rule applies as for WriteTimeout: an equal value is ignored.
				if (this._port.ReadTimeout != value)
				{
					this._port.ReadTimeout = value;
					this.LogMessage(string.Format("#{0} {1} Read timeout set={2}.", this._portName, DateTime.Now, value.ToString()));
				}
			}
		}

		internal int Read(byte[] buffer, int offset, int count)
		{
			int readCount = this._port.Read(buffer, offset, count);
			// Unlike the write paths, the whole read payload is decoded as ASCII into the log.
			string shortData = Encoding.ASCII.GetString(buffer, offset, readCount);
			this.LogMessage(string.Format("#{0} {1} Read data binary={2}.", this._portName, DateTime.Now, string.Format("<START({1})>{0}<END>", shortData, readCount.ToString())));

			return readCount;
		}

		internal void ClearBuffers()
		{
			int size = this._port.BytesToRead;
			if (size > 0)
			{
				// Read the data so it can be logged before the input buffer is discarded.
				string bufferContent = this._port.ReadExisting();
				this.LogMessage(string.Format("#{0} {1} In buffer discarded ={2}.", this._portName, DateTime.Now, string.Format("<START({1})>{0}<END>", bufferContent, bufferContent.Length.ToString())));
				this._port.DiscardInBuffer();
			}

			// Pending output is discarded without its content being logged.
			size = this._port.BytesToWrite;
			if (size > 0)
			{
				this._port.DiscardOutBuffer();
				this.LogMessage(string.Format("#{0} {1} Out buffer discarded.", this._portName, DateTime.Now));
			}
		}

		public void Send(string data)
		{
			// While we can't send the complete data, then wait in 50 ms steps; once the buffer is
			// empty the data is written whatever its length.
			while (_port.BytesToWrite > 0 && _port.BytesToWrite + data.Length >= _port.WriteBufferSize)
			{
				// Example: with a 2048-byte write buffer holding 2000 bytes, a 100-character
				// string waits, because 2000 + 100 >= 2048.
				System.Threading.Thread.Sleep(50);
				this.LogMessage(string.Format("#{0} {1} Send string waitloop.", this._portName, DateTime.Now));
			}

			this._port.Write(data);
			
			string shortData = data.Substring(0, data.Length > _logDataMaxLength ? _logDataMaxLength : data.Length);
			this.LogMessage(string.Format("#{0} {1} Send string={2}", this._portName, DateTime.Now, string.Format("<START({1})>{0}<END>", shortData, data.Length.ToString())));

		}

		public void Send(byte[] data)
		{
			// Unlike Send(string), the byte overload writes at once and does not wait for buffer
			// space.
			this._port.Write(data, 0, data.Length);

			byte[] shortBuffer = new byte[_logDataMaxLength];
			Buffer.BlockCopy(data, 0, shortBuffer, 0, data.Length > _logDataMaxLength ? _logDataMaxLength : data.Length);
			
			string shortData = Encoding.ASCII.GetString(shortBuffer);
			this.LogMessage(string.Format("#{0} {1} port send binary={2}.", this._portName, DateTime.Now, string.Format("<START({1})>{0}<END>", shortData, data.Length.ToString())));
		}

		public bool IsOpen
		{
			get { return this._port.IsOpen; }
		}

		/// <summary>
		/// Raises DataReceive with the given sender; the receive handler calls it only when no
		/// exclusive client is set.
		/// </summary>
		protected virtual void OnDataReceive(object sender, DataReceiveEventArgs e)
		{
			if (DataReceive != null)
			{
				DataReceive(sender, e);
			}
		}

		/// <summary>
		/// Private backing event, reachable only through the explicit IPort.DataReceived accessors.
		/// </summary>
		private event EventHandler<DataReceiveEventArgs> DataReceive;

		#endregion Operations

		#region Event handling event handlers

		private void _port_PinChanged(object sender, SerialPinChangedEventArgs e)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		private void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// System.IO.Ports raises this on a secondary thread. Only Chars events are handled; up to
		/// the bytes counted at event time are read, and only those read are passed on. Exceptions
		/// go to debug output and are not rethrown.
		/// </summary>
		private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			if (this._eventDrivenReceptionEnabled)
			{
				try
				{
					if (e.EventType == SerialData.Chars)
					{
						int bytesToRead = this._port.BytesToRead;
						byte[] readData = new byte[bytesToRead];
						this.LogMessage(string.Format("#{0} {1} Receive event fired (see following read for data).", this._portName, DateTime.Now));
						int readCount = this._port.Read(readData, 0, bytesToRead);
						Array.Resize(ref readData, readCount);
						// The exclusive client gets the framework port as sender, while
						// DataReceive subscribers get this wrapper.
						if (base._exclusiveClient == null)
							OnDataReceive(this, new DataReceiveEventArgs(readData));
						else
							base._exclusiveClient.DataRecived_callback(sender, new DataReceiveEventArgs(readData));
					}
				}
				catch (Exception ex)
				{
					System.Diagnostics.Debug.WriteLine(ex.ToString());
				}
			}
		}
		#endregion Event handling event handlers
	}
}
