namespace Ralnevan.Communication.Network
{
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Finds printers on the local subnet: one UDP discovery request is broadcast, and every
    /// printer answers with its MAC, IP, subnet mask, gateway and description.
    /// </summary>
    public static class ClientScanner
    {
        /// <summary>
        /// The UDP port printers listen on for the discovery request.
        /// </summary>
        public const int DiscoveryPort = 9199;

        /// <summary>
        /// The discovery request. The reply is 6 bytes MAC, 4 bytes IP, 4 mask, 4 gateway, then
        /// the description in UTF-8.
        /// </summary>
        public const string DiscoveryRequest = "RALNEVAN-DISCOVER";

        private const int ReplyHeaderLength = 18;

        public delegate void ClientFoundCallback(ClientInfo client);
        public delegate void ScanComplete();

        /// <summary>
        /// Raised on the scanner's thread once the scan has ended, whether or not sending worked.
        /// </summary>
        public static event ScanComplete ScanCompleted;

        /// <summary>
        /// Returns at once; the scan runs on a background thread for timeoutMs.
        /// </summary>
        public static void BeginScan(IPAddress localAddress, int timeoutMs, ClientFoundCallback callback)
        {
            Thread scanner = new Thread(() => Scan(localAddress, timeoutMs, callback));
            scanner.IsBackground = true;
            scanner.Start();
        }

        private static void Scan(IPAddress localAddress, int timeoutMs, ClientFoundCallback callback)
        {
            try
            {
                using (UdpClient udp = new UdpClient(new IPEndPoint(localAddress, 0)))
                {
                    udp.EnableBroadcast = true;
                    byte[] request = Encoding.ASCII.GetBytes(DiscoveryRequest);
                    udp.Send(request, request.Length, new IPEndPoint(GetBroadcastAddress(localAddress), DiscoveryPort));

                    DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
                    int left;
                    while ((left = (int)(end - DateTime.Now).TotalMilliseconds) > 0)
                    {
                        udp.Client.ReceiveTimeout = left;
                        IPEndPoint sender = null;
                        byte[] reply;
                        try
                        {
                            reply = udp.Receive(ref sender);
                        }
                        catch (SocketException)
                        {
                            break; // timed out
                        }
                        if (reply.Length < ReplyHeaderLength)
                            continue;
                        callback(new ClientInfo(Encoding.UTF8.GetString(reply, ReplyHeaderLength, reply.Length - ReplyHeaderLength),
                            Part(reply, 0, 6), Part(reply, 6, 4), Part(reply, 10, 4), Part(reply, 14, 4)));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
            finally
            {
                try
                {
                    if (ScanCompleted != null)
                        ScanCompleted();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.ToString());
                }
            }
        }

        private static byte[] Part(byte[] data, int offset, int length)
        {
            byte[] part = new byte[length];
            Buffer.BlockCopy(data, offset, part, 0, length);
            return part;
        }

        /// <summary>
        /// The broadcast address of localAddress's subnet, by the mask of the interface that holds
        /// it (127.0.0.1/8 gives 127.255.255.255); 255.255.255.255 when no interface holds it.
        /// </summary>
        private static IPAddress GetBroadcastAddress(IPAddress localAddress)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicast in ni.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.Equals(localAddress) && unicast.IPv4Mask != null)
                    {
                        byte[] address = localAddress.GetAddressBytes();
                        byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                        for (int i = 0; i < address.Length; i++)
                            address[i] |= (byte)~mask[i];
                        return new IPAddress(address);
                    }
                }
            }
            return IPAddress.Broadcast;
        }
    }
}
