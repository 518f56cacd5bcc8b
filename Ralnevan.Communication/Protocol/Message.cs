/*
 * Builds protocol frames made of "#!", a two-character command code, a three-digit data length, a
 * four-digit hex CRC16 and the data bytes. Static factories encode each command's payload as UTF-8
 * text, with file handles and counts written as decimal digits. CreateExpectedReply supplies the
 * regular expressions a reply to a given message may match. Casting a Message to byte[], or
 * calling ToString, builds the frame at that moment from the stored code and data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ralnevan.Communication.Protocol
{
    public class Message
    {
        /// <summary>
        /// GetCommandID indexes _translateCommands by this enum's integer value, so both lists must
        /// stay in the same order.
        /// </summary>
        public enum enumCommand
        {
            cmdRequestVersion = 0,
            cmdRepeatLastResponse,
            cmdFileOpen,
            cmdFileWrite,
            cmdFileRead,
            cmdFileClose,
            cmdFileDelete,
            cmdDirMake,
            cmdDirInfo,
            cmdLuaExecute,
            cmdLuaExecuteExt,
            cmdUser,
            cmdReplyChallenge,
            cmdNone,
        }

        /// <summary>
        /// TranslateCmd maps a code back to the enum by its position in this array.
        /// </summary>
        static private string[] _translateCommands = new string[] // Not necessary to match command ID to index of corresponding command ID string, but helps to visualize relation.
        {
            "MV",
            "MR",
            "FO",
            "FW",
            "FR",
            "FC",
            "FD",
            "DM",
            "DI",
            "LE",
            "LX",
            "UR",
            "US",
            "NN",
        };

        /// <summary>
        /// Indexed by enumFileMode; every mode is two characters, so an open payload always starts
        /// with a two-character mode prefix.
        /// </summary>
        static private string[] _translateFileMode = new string[]
        {
            "r_",
            "w_",
            "a_",
            "r+",
            "w+",
            "a+",
        };

        /// <summary>
        /// Static, so the setting affects every frame built afterwards. When it is off, the CRC
        /// field is sent as 0000.
        /// </summary>
        static private bool _crcEnabled = true;

        /// <summary>
        /// This is the per-message limit for read and write payloads; BuildFrame separately allows
        /// up to 999 bytes.
        /// </summary>
        private const Int32 DATA_MAX_LEN = 997;

        public enum enumFileMode
        {
            Read_FileMode,
            Write_FileMode,
            Append_FileMode,
            ReadPlus_FileMode,
            WritePlus_FileMode,
            AppendPlus_FileMode,
        }

        static public Int32 DataMaxLength { get { return DATA_MAX_LEN; } }

        /// <summary>
        /// The payload is the mode prefix followed by the filename, so Read with a.txt gives
        /// "r_a.txt". There is no length check here; BuildFrame rejects payloads over 999 bytes.
        /// </summary>
        static public Message CommandFileOpen(string filename, enumFileMode mode)
        {
            string modeStr = _translateFileMode[(int)mode];

            List<byte> data = new List<byte>();
            data.AddRange(System.Text.Encoding.UTF8.GetBytes(string.Format("{0}{1}", modeStr, filename)));

            return new Message(enumCommand.cmdFileOpen, data.ToArray());
        }

        static public Message CommandFileWrite(Int32 fileHandle, byte[] data)
        {
            // File write [1 FH] [3 N] [N Data]
            if (data.Length > Message.DATA_MAX_LEN)
                throw new ArgumentException("Data exceeds max length");

            // Handles -1 through 99 are accepted here and in read and close.
            if (!((fileHandle <= 99) && (fileHandle >= -1)))
                throw new ArgumentException("File handle must be -1 or 0-99");

            List<byte> msg = new List<byte>();
            // The handle is written as unpadded decimal text: 5 becomes "5", and -1 becomes "-1".
            msg.AddRange(System.Text.Encoding.UTF8.GetBytes(fileHandle.ToString()));
            msg.AddRange(data);

            return new Message(enumCommand.cmdFileWrite, msg.ToArray());
        }

        /// <summary>
        /// The count must lie between 1 and 997.
        /// </summary>
        static public Message CommandFileRead(Int32 fileHandle, Int32 readNum)
        {
            // File read [1 FH] [3 N]
            if (!((readNum <= DATA_MAX_LEN) && (readNum >= 1)))
                throw new ArgumentException("Data exceeds max length");

            if (!((fileHandle <= 99) && (fileHandle >= -1)))
                throw new ArgumentException("File handle must be -1 or 0-99");

            List<byte> data = new List<byte>();
            // The count is zero-padded to three digits after the handle. Handle -1 with 996 gives
            // "-1996"; handle 5 with 20 gives "5020".
            data.AddRange(System.Text.Encoding.UTF8.GetBytes(string.Format("{0}{1:D3}", fileHandle.ToString(), readNum)));


            return new Message(enumCommand.cmdFileRead, data.ToArray());
        }

        static public Message CommandFileClose(Int32 fileHandle)
        {
            // File close [1 FH];
            if (!((fileHandle <= 99) && (fileHandle >= -1)))
                throw new ArgumentException("File handle must be -1 or 0-99");

            List<byte> data = new List<byte>();
            data.AddRange(System.Text.Encoding.UTF8.GetBytes(fileHandle.ToString()));

            return new Message(enumCommand.cmdFileClose, data.ToArray());
        }

        static public Message CommandFileDelete(string filename)
        {
            // File delete [N filename]
            List<byte> data = new List<byte>();
            // Unlike the Lua factories, there is no null check, so a null filename reaches
            // Encoding.GetBytes, which throws.
            data.AddRange(System.Text.Encoding.UTF8.GetBytes(filename));

            return new Message(enumCommand.cmdFileDelete, data.ToArray());
        }

        static public Message CommandDirMake(string path)
        {
            // Dir make [N path]
            List<byte> data = new List<byte>();
            data.AddRange(System.Text.Encoding.UTF8.GetBytes(path));

            return new Message(enumCommand.cmdDirMake, data.ToArray());
        }

        static public Message CommandDirInfo(string path)
        {
            // Dir info [N path]
            List<byte> data = new List<byte>();
            data.AddRange(System.Text.Encoding.UTF8.GetBytes(path));

            return new Message(enumCommand.cmdDirInfo, data.ToArray());
        }

        /// <summary>
        /// A null script gives an empty payload, so the frame is just "#!LE000" with no CRC field.
        /// </summary>
        static public Message CommandLuaExecute(string script)
        {
            List<byte> data = new List<byte>();
            if (script != null)
                data.AddRange(System.Text.Encoding.UTF8.GetBytes(script));

            return new Message(enumCommand.cmdLuaExecute, data.ToArray());
        }

        static public Message CommandLuaExecuteExt(string script)
        {
            List<byte> data = new List<byte>();
            if (script != null)
                data.AddRange(System.Text.Encoding.UTF8.GetBytes(script));

            return new Message(enumCommand.cmdLuaExecuteExt, data.ToArray());
        }

        static public Message CommandUser(string user)
        {
            List<byte> data = new List<byte>();
            data.AddRange(System.Text.Encoding.UTF8.GetBytes(user));
            return new Message(Message.enumCommand.cmdUser, data.ToArray());
        }

        static internal Message CommandReplyChallenge(string hash)
        {
            List<byte> data = new List<byte>();
            data.AddRange(System.Text.Encoding.UTF8.GetBytes(hash));
            return new Message(Message.enumCommand.cmdReplyChallenge, data.ToArray());
        }

        /// <summary>
        /// Returns alternative patterns, in which the first group is generally the reply's CRC hex
        /// and later groups its payload. Commands without an entry here, such as RepeatLastResponse
        /// and None, get null.
        /// </summary>
        static public string[] CreateExpectedReply(Message message)
        {
            if (message._command == message.GetCommandID(enumCommand.cmdRequestVersion))
            {
                //expected response: MN001NNNV n.nn.nn
                return new string[] { "#![A-Z]{2}\\d{3}([0-9A-F]{4})([0-9\\.]{3,})" };
            }

            // The reply is either a two-digit handle, or -1 followed by optional word text such as
            // a start-required indication.
            if (message._command == message.GetCommandID(enumCommand.cmdFileOpen))
            {
                // expected response: [1 FH]
                // FileOpen contains one of two reply cmd; startrequired if user not logged in.
                return new string[] { @"#![A-Z]{2}\d{3}([0-9A-F]{4})(\d{2})",
                                      @"#![A-Z]{2}\d{3}([0-9A-F]{4})(-1)(\w*)" };
            }

            if (message._command == message.GetCommandID(enumCommand.cmdFileClose))
            {
                // expected response: [1 FH]
                return new string[] { @"#![A-Z]{2}\d{3}([0-9A-F]{4})(00)",
                                      @"#![A-Z]{2}\d{3}([0-9A-F]{4})(-1)(\w*)" };
            }

            if (message._command == message.GetCommandID(enumCommand.cmdFileWrite))
            {
                //expected response: NNN
                return new string[] { @"#![A-Z]{2}\d{3}([0-9A-F]{4})(\d{3})",
                                      @"#![A-Z]{2}\d{3}([0-9A-F]{4})(-01)(\w*)" };
            }

            // The success reply is a three-digit byte count followed by the data.
            if (message._command == message.GetCommandID(enumCommand.cmdFileRead))
            {
                //expected response: NNN[data]
                return new string[] { @"#![A-Z]{2}\d{3}([0-9A-F]{4})(\d{3})(.*)",
                                      @"#![A-Z]{2}\d{3}([0-9A-F]{4})(-01)(\w*)" };
            }

            if (message._command == message.GetCommandID(enumCommand.cmdFileDelete))
            {
                //expected response: [1 00]
                return new string[] { @"#![A-Z]{2}\d{3}([0-9A-F]{4})(00)",
                                      @"#![A-Z]{2}\d{3}([0-9A-F]{4})(-1)(\w*)" };
            }

            if (message._command == message.GetCommandID(enumCommand.cmdDirInfo))
            {
                // expected response: +[N TP_files_kibibytes_available TP_free_kibibytes_available]
                return new string[] { @"#![A-Z]{2}\d{3}([0-9A-F]{4})(\d+ \d+)",
                                      @"#![A-Z]{2}\d{3}([0-9A-F]{4})(-1)(\w*)" };
            }

            if (message._command == message.GetCommandID(enumCommand.cmdDirMake))
            {
                // expected response: [1 00](if OK)
                return new string[] { @"#![A-Z]{2}\d{3}([0-9A-F]{4})(00)",
                                      @"#![A-Z]{2}\d{3}([0-9A-F]{4})(-1)(\w*)" };
            }

            // The reply is either a length, a CRC and data, or the bare code 000 when there is no
            // data.
            if (message._command == message.GetCommandID(enumCommand.cmdLuaExecute))
            {
                // expected response: LE[N[data] or 000]
                return new string[] { @"#!LE(?:(?:\d{3}([0-9A-F]{4})(.+))|000)" };
            }

            // Unlike the other patterns, this one accepts hex digits in the three-character length
            // field.
            if (message._command == message.GetCommandID(enumCommand.cmdLuaExecuteExt))
            {
                // expected response: LX[CRC[Data] or 000]
                return new string[] { @"#!LX(?:(?:[0-9A-F]{3}([0-9A-F]{4})(.+))|000)" };
            }

            if (message._command == message.GetCommandID(enumCommand.cmdUser))
            {
                // expected response: 1) UR[N[nonce] 2) UR000(OK)
                return new string[] { @"#!UR(?:(?:\d{3}([0-9A-F]{4})(.+))|(?:000))" };
            }

            // The reply is either US000 alone, or a length, a CRC and word characters.
            if (message._command == message.GetCommandID(Message.enumCommand.cmdReplyChallenge))
            {   // expected response: 1) US000 2) US[crc4][data]
                return new string[] { "#!US000",  
                                      @"#!US\d{3}([0-9A-F]{4})(\w*)" };
            }

            return null;
        }

        #region Attributes

        /// <summary>
        /// Holds the two-character wire code, not the enum value.
        /// </summary>
        private string _command = null;
        /// <summary>
        /// Stays null for messages built without data, such as the version request.
        /// </summary>
        private byte[] _data = null;

        #endregion

        #region Ctor's

        internal Message(enumCommand command)
        {
            _command = GetCommandID(command);
        }

        internal Message(enumCommand command, byte[] data)
        {
            _command = GetCommandID(command);
            _data = data;
        }

        /// <summary>
        /// The string is encoded to UTF-8 once, at construction.
        /// </summary>
        internal Message(enumCommand command, string data)
        {
            _command = GetCommandID(command);
            _data = System.Text.Encoding.UTF8.GetBytes(data);
        }

        private Message(string command, string data)
        {
            _command = command;
            _data = System.Text.Encoding.UTF8.GetBytes(data);
        }

        #endregion

        /// <summary>
        /// Decodes the entire frame, including the "#!" header, the length and the CRC, and not
        /// just the data.
        /// </summary>
        public override string ToString()
        {
            return Encoding.UTF8.GetString((byte[])this);
        }

        #region Logic

        private string GetCommandID(enumCommand command)
        {
            int offset = (int)command;
            return _translateCommands[offset];
        }

        /// <summary>
        /// Reverse of GetCommandID: "FR" is at index 4 and so maps to cmdFileRead. An unlisted code
        /// gives (enumCommand)-1, which matches no named member.
        /// </summary>
        internal static enumCommand TranslateCmd(string cmd)
        {
            List<string> commandIds = new List<string>(_translateCommands);
            int idx = commandIds.IndexOf(cmd);
            return (enumCommand)idx;
        }

        #endregion

        #region Encoding

        public static bool CrcEnabled
        {
            get { return _crcEnabled; }
            set { _crcEnabled = value; }
        }

        /// <summary>
        /// For example, closing handle 5 gives data "5" and the frame "#!FC001", then four hex CRC
        /// digits, then "5".
        /// </summary>
        private byte[] BuildFrame(string command, byte[] data)
        {
            // Every command code must be exactly two characters; any other length throws before
            // anything is built.
            if (command.Length != 2)
                throw new System.ApplicationException("Protocol error: command ID string error. Must be 2 char string.");

            List<byte> frame = new List<byte>();

            // build header, followed by 3 char data len, e.g., "#!FW005XYZ"

            // Calculate length of data
            int dataLen = 0;
            if (data != null)
                dataLen = data.Length;

            // The {1:d3} format pads the length to three digits, e.g. 5 gives "005". A length over
            // 999 would widen the field and break the frame, so it is refused.
            if (dataLen > 999)
                throw new ArgumentException("Data exceeds max length");
            frame.AddRange(Encoding.UTF8.GetBytes(string.Format("#!{0}{1:d3}", command, dataLen)));

            if (data != null)
            {
                // Null or empty data produces only the seven-character header, with no CRC field,
                // as in "#!MV000".
                if (data.Length > 0)
                {
                    // Calculate crc16 and attach to header
                    var crc16 = 0;
                    if (_crcEnabled)
                    {
                        crc16 = new Crc16().ComputeChecksum(data);
                    }
                    // X4 yields four uppercase hex digits, which is the form the [0-9A-F]{4}
                    // groups in the reply patterns match.
                    frame.AddRange(Encoding.UTF8.GetBytes(System.String.Format("{0:X4}", crc16)));

                    // Attach message data
                    frame.AddRange(data);
                }
            }

            return frame.ToArray();
        }

        private byte[] GetData()
        {
            return BuildFrame(_command, _data);
        }

        /// <summary>
        /// The frame is rebuilt on every cast, so a later change to CrcEnabled affects it.
        /// </summary>
        public static explicit operator byte[](Message p)
        {
            return p.GetData();
        }
        #endregion

        /// <summary>
        /// Null data makes the frame exactly "#!MV000".
        /// </summary>
        public static Message CommandRequestVersion()
        {
            return new Message(enumCommand.cmdRequestVersion, (byte[])null);
        }

        /// <summary>
        /// This message is also built without data, so its frame is "#!MR000".
        /// </summary>
        public static Message CommandRepeatLastResponse()
        {
            return new Message(Message.enumCommand.cmdRepeatLastResponse);
        }
    }
}
