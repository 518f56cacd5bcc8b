/*
 * Common contract for the port classes here: opening and closing, locking to one event sink,
 * sending text or bytes, polled or event-driven reception, and a text log.
 */
using System;

namespace Ralnevan.Communication.Ports
{
	/// <summary>
	/// Interface für die Portkommunikation per Event
	/// </summary>
	public interface IPort
	{
		string Name { get; }

		void Open();
		void Close();
		bool IsOpen { get; }

        Guid Lock(IPortEventSink client);
        void UnLock(Guid key);

		void Send(string data);
		void Send(byte[] data);

		byte[] Read();

		event EventHandler<DataReceiveEventArgs> DataReceived;

		string WriteLog();
		void ClearLog();
	}
}
