using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Ralnevan.Communication;
using Ralnevan.Communication.Ports;

namespace CommExample
{
    /// <summary>
    /// CommExample CONNECTION USER PASSWORD LOCALFILE: logs in, uploads the file to the printer's
    /// root, lists the root, downloads the file back beside the original (.back) and shows the card.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: CommExample CONNECTION USER PASSWORD LOCALFILE   (CONNECTION: 127.0.0.1:9100, COM3, ...)");
                return 2;
            }
            IPort port = BasePort.CreatePort(args[0]);
            if (port == null)
            {
                Console.Error.WriteLine("Cannot create a port for " + args[0]);
                return 1;
            }
            CommManager manager = new CommManager(port);
            CommManager.ChangeUser(port, args[1], args[2], Response);
            Console.WriteLine("User: " + CommManager.CurrentUser(port));

            FileInfo local = new FileInfo(args[3]);
            string remote = "/" + local.Name;
            manager.TransferFile(new CommManager.TransferParameters(local, remote),
                (int value, ref bool cancel) => Console.WriteLine(value < 0 ? "Upload of " + -value + " bytes" : "Sent " + value));
            Console.Write(manager.Files("/"));

            new Download(remote, local.FullName + ".back", port).Start();
            Console.WriteLine("Downloaded to " + local.FullName + ".back");
            Console.WriteLine("Free: " + manager.Free("/card"));
            Console.WriteLine("Card inserted: " + manager.IsCardInserted());
            return 0;
        }

        /// <summary>
        /// The response to a password challenge: lowercase hex SHA-256 of the UTF-8 nonce + password.
        /// </summary>
        public static string Response(string password, string nonce)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(nonce + password)).Select(b => b.ToString("x2")));
        }
    }
}
