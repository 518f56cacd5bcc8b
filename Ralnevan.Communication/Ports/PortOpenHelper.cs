using System;

namespace Ralnevan.Communication.Ports
{
    /// <summary>
    /// A Port maybe open when we enter a method. This is to remember if the port 
    /// was open when we got it and only close it down before we exit the method
    /// if it were originally closed.
    /// </summary>
    public class PortOpenHelper : IDisposable
    {
        private bool _portHasBeenOpened = false;
        private Ports.IPort _port = null;

        /// <summary>
        /// Opens the port only if it is closed and records that it did, so Dispose closes only a
        /// port that this helper opened.
        /// </summary>
        public PortOpenHelper(Ports.IPort port)
        {
            if (port == null)
                throw new ArgumentException("Port object is null");

            _port = port;

            if (!_port.IsOpen)
            {   // open the port if it is not open
                _port.Open();
                _portHasBeenOpened = true;
            }
        }

        public void Dispose()
        {
            if (_portHasBeenOpened) {
                _port.Close();
            }
        }
    }
}
