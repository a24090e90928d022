/*
 * Base class for sync-protocol tasks. It supplies the four-character command ids, the request and
 * response structs, and helpers that exchange them over the task's ADB session. GetRemoteFileStats
 * writes a STAT request followed by the UTF-8 path, flushes, and reads a StatResponse.
 * GetRemoteFileMode builds on that call, and SendQuitCommand writes a QUIT request. ParseArguments
 * is a separate static helper that splits a command line into paths and switches.
 */
namespace AdbHelper
{
    using DeviceHandling;
    using System;
    using System.Text;

    /// <summary>
    /// Task to interact with sync services.
    /// </summary>
    class SyncSERVICE : ProcessTask
    {
        protected const string SYNC = "sync:";
        internal SyncSERVICE(string id, 
            Device.SyncCompletedHandler handler, 
            object state)
            : base(id, handler, state)
        {
        }

        protected static readonly int ID_STAT = Get('S', 'T', 'A', 'T');
        protected static readonly int ID_LIST = Get('L', 'I', 'S', 'T');
        protected static readonly int ID_ULNK = Get('U', 'L', 'N', 'K');
        protected static readonly int ID_SEND = Get('S', 'E', 'N', 'D');
        protected static readonly int ID_RECV = Get('R', 'E', 'C', 'V');
        protected static readonly int ID_DENT = Get('D', 'E', 'N', 'T');
        protected static readonly int ID_DONE = Get('D', 'O', 'N', 'E');
        protected static readonly int ID_DATA = Get('D', 'A', 'T', 'A');
        protected static readonly int ID_OKAY = Get('O', 'K', 'A', 'Y');
        protected static readonly int ID_FAIL = Get('F', 'A', 'I', 'L');
        protected static readonly int ID_QUIT = Get('Q', 'U', 'I', 'T');

        /// <summary>
        /// Read the stats of a file on the remote device.
        /// </summary>
        protected bool GetRemoteFileStats(string devicePath, out StatResponse remoteStat)
        {
            SyncRequest request = default(SyncRequest);
            byte[] remotePathBin = Encoding.UTF8.GetBytes(devicePath);
            int pathLen = remotePathBin.Length;
            request.id = ID_STAT;
            request.length = pathLen;
            Adb.WriteStruct(request);
            Adb.Write(remotePathBin, 0, pathLen);
            Adb.Flush();

            // Success needs both a completed struct read and a reply id of STAT.
            return Adb.ReadStruct(out remoteStat) && remoteStat.id == ID_STAT;
        }

        /// <summary>
        /// Read the mode of a file on the remote device.
        /// </summary>
        protected bool GetRemoteFileMode(string devicePath, out RemoteFileMode mode)
        {
            StatResponse stat;
            if (GetRemoteFileStats(devicePath, out stat))
            {
                // The raw mode word is read as RemoteFileMode flags.
                mode = (RemoteFileMode)stat.mode;
                return true;
            }
            mode = RemoteFileMode.None;
            return false;
        }

        /// <summary>
        /// Sets the SYNC service back in its default state.
        /// </summary>
        protected void SendQuitCommand()
        {
            SyncRequest syncQuit = default(SyncRequest);
            syncQuit.id = ID_QUIT;
            syncQuit.length = 0;
            // The QUIT request carries no payload, so only the header is written, and no flush
            // follows here.
            Adb.WriteStruct(syncQuit);
        }

        /// <summary>
        /// Split command line arguments into two paths and the option switches.
        /// </summary>
        internal static void ParseArguments(string[] args, out string firstPath, out string secondPath, out bool isPrimaryCommand, out bool firstOption, out bool secondOption)
        {
            firstOption = false;
            secondOption = false;
            firstPath = null;
            secondPath = null;
            // args[0] has to exist because it is read unconditionally. It sets only
            // isPrimaryCommand and is never taken as a path.
            isPrimaryCommand = string.Equals(args[0], StringTable.Get(1011), StringComparison.OrdinalIgnoreCase);
            int pathCount = 0;
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.Equals(arg, StringTable.Get(1020), StringComparison.OrdinalIgnoreCase))
                {
                    firstOption = true;
                }
                else if (string.Equals(arg, StringTable.Get(1025), StringComparison.OrdinalIgnoreCase))
                {
                    secondOption = true;
                }
                else
                {
                    // Arguments that are not switches fill firstPath and then secondPath in order;
                    // a third or later one is counted but dropped. Example: x, a, first switch, b
                    // gives firstPath a, secondPath b and firstOption true.
                    if (pathCount == 0)
                    {
                        firstPath = args[i];
                    }
                    else if (pathCount == 1)
                    {
                        secondPath = args[i];
                    }
                    pathCount++;
                }
            }
        }

        private static int Get(char a, char b, char c, char d)
        {
            // Packs four ASCII characters with the first in the lowest byte, so an int written
            // little-endian shows the four letters in order.
            return (byte)a | (byte)b << 8 | (byte)c << 16 | (byte)d << 24;
        }

        protected struct DirectoryEntry
        {
            public int id;//DENT
            public uint mode;
            public uint size;
            public uint time;
            public int nameLength;
        }

        /// <summary>
        /// For FAIL, PushTask converts length with ByteOrder.ToHost and uses it as the byte count
        /// of the message that follows.
        /// </summary>
        protected struct StatusResponse
        {
            public int id;//OKAY or FAIL
            public int length;
        }

        protected struct SyncRequest
        {
            public int id;
            public int length;
        }

        protected struct DataHeader
        {
            public int id;//DATA or DONE
            public int length;
        }

        protected struct StatResponse
        {
            public int id;//STAT
            public uint mode;
            public uint size;
            public uint time;
        }

        /// <summary>
        /// These values follow the POSIX st_mode layout: the file type in the top four bits of the
        /// low 16, then setuid, setgid and sticky, then three read-write-execute groups.
        /// </summary>
        [Flags]
        protected enum RemoteFileMode : uint
        {
            None = 0u,
            TypeMask = 61440u,
            Socket = 49152u,
            Link = 40960u,
            Regular = 32768u,
            Block = 24576u,
            Directory = 16384u,
            Character = 8192u,
            Fifo = 4096u,
            SetUid = 2048u,
            SetGid = 1024u,
            Sticky = 512u,
            UserMask = 448u,
            UserRead = 256u,
            UserWrite = 128u,
            UserExecute = 64u,
            GroupMask = 56u,
            GroupRead = 32u,
            GroupWrite = 16u,
            GroupExecute = 8u,
            OtherMask = 7u,
            OtherRead = 4u,
            OtherWrite = 2u,
            OtherExecute = 1u,
        }
    }
}
