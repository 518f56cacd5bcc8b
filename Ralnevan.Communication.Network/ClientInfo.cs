/*
 * Holds one network client's description, hardware address and IP settings, built from raw byte
 * arrays and exposed read-only.
 */
namespace Ralnevan.Communication.Network
{
    using System.Net;

    public class ClientInfo
    {
        private string _Description;
        private byte[] _MAC;
        private IPAddress _IP;
        private IPAddress _SubnetMask;
        private IPAddress _Gateway;

        public string Description
        {
            get { return _Description; }
        }

        public byte[] MAC
        {
            get { return _MAC; }
        }

        public IPAddress IP
        {
            get { return _IP; }
        }

        public IPAddress SubnetMask
        {
            get { return _SubnetMask; }
        }

        public IPAddress Gateway
        {
            get { return _Gateway; }
        }

        /// <summary>
        /// Each address array goes to the IPAddress constructor, which takes 4 bytes for IPv4 or 16
        /// for IPv6, so any other length throws ArgumentException; the MAC array is stored with no
        /// length check.
        /// </summary>
        public ClientInfo(string desc, byte[] mac, byte[] ip, byte[] subnetmask, byte[] gateway)
        {
            _Description = desc;
            _MAC = mac;
            _IP = new IPAddress(ip);
            _SubnetMask = new IPAddress(subnetmask);
            _Gateway = new IPAddress(gateway);
        }
    }
}
