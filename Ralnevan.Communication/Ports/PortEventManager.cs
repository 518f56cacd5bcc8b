/*
 * Keeps one shared broker through which any code can subscribe to port-open and port-close
 * notifications, and through which code in the same assembly raises them. GetInstance creates the
 * instance on first call and returns that same one afterwards. Subscribing and unsubscribing are
 * serialized on the instance. The internal raise methods call the handlers attached at that
 * moment, passing on the caller's sender and arguments.
 */
using System;
using System.Runtime.CompilerServices;

namespace Ralnevan.Communication.Ports
{
    public class PortEventManager
    {
        #region Private constructors and static variables

        /// <summary>
        /// Private, so the only instance is the one GetInstance creates.
        /// </summary>
        private PortEventManager()
        {
        }

        private static PortEventManager _instance = null;
        #endregion


        // Synchronized, so that ports opened at once on first use share one broker.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static PortEventManager GetInstance()
        {
            if (_instance == null)
                _instance = new PortEventManager();
            return _instance;
        }

        #region Event edge
        /// <summary>
        /// The synchronized accessors lock on the instance, so concurrent add and remove calls
        /// cannot lose a handler while the delegate is being combined.
        /// </summary>
        public event EventHandler AfterPortOpen
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _onAfterPortOpen += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _onAfterPortOpen -= value; }
        }

        //
        // Add an event raising method for triggering of an event. 
        //
        internal void OnAfterPortOpen(object sender, EventArgs e)
        {
            // With no subscribers the delegate is null, so raising does nothing.
            if (_onAfterPortOpen != null)
            {
                _onAfterPortOpen(sender, e);
            }
        }

        public event EventHandler AfterPortClose
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _onAfterPortClose += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _onAfterPortClose -= value; }
        }

        //
        // Add an event raising method for triggering of an event. 
        //
        internal void OnAfterPortClose(object sender, EventArgs e)
        {
            if (_onAfterPortClose != null)
            {
                _onAfterPortClose(sender, e);
            }
        }

        private EventHandler _onAfterPortOpen;
        private EventHandler _onAfterPortClose;
        #endregion
    }
}
