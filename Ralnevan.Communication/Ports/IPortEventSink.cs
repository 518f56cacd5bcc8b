/*
 * Receiver that a port calls instead of its DataReceived subscribers when it is set as the
 * exclusive client.
 */
namespace Ralnevan.Communication.Ports
{
	public interface IPortEventSink
	{
		void DataRecived_callback(object sender, DataReceiveEventArgs e);
	}
}
