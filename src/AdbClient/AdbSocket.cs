/*
 * Speaks a length-prefixed TCP protocol to the adb server: each request is a length prefix plus
 * command text, and each reply starts with four status bytes that may be followed by four bytes of
 * hex length and a payload. Open connects, by default to loopback port 5037. It can check the
 * server version, kill or start the server and select a device. Send, ReadResponse and ReadLines
 * then carry one exchange over the current stream. Once Cancel sets the cancelled flag, sending
 * and reading stop for the rest of the instance's life. A per-instance log collects failure
 * messages that ActionBase exposes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AdbHelper;
using ZALRELIN.Configuration;
using ZALRELIN.Device;
using ZALRELIN.Device.Android;
namespace AdbClient
{
    internal class AdbSocket : IDisposable
    {
        /// <summary>
        /// Open accepts a reported version only at 31 or above; a lower one leads to KillServer and
        /// another attempt.
        /// </summary>
        private const int minimumServerVersion = 31;
        private static readonly Encoding defaultEncoding;
        private static readonly byte[] okayResponse;
        /// <summary>
        /// Static, so it holds the version last parsed by any instance, including one below the
        /// minimum.
        /// </summary>
        internal static int serverVersion;
        private Socket socket;
        private string serial;
        /// <summary>
        /// Only Cancel sets this and nothing in the class clears it. After cancellation Send and
        /// ReadLines return false, Open's loop does not run again and ReadStatusAndPayload returns
        /// early.
        /// </summary>
        private bool cancelled;
        /// <summary>
        /// Gates TraceTraffic. Open clears it on entry and sets it only once a usable connection
        /// exists, so the version query itself is not traced.
        /// </summary>
        private bool ready;
        private NetworkStream stream;
        private StringBuilder log;
        private AdbResponse lastResponse;
        /// <summary>
        /// Defaults to the loopback address on port 5037; the endpoint constructor replaces it.
        /// </summary>
        private IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, 5037);
        private Encoding encoding = defaultEncoding;
        public AdbSocket(string serial)
        {
            this.serial = serial;
            log = new StringBuilder();
        }
        public AdbSocket(string serial, IPEndPoint endPoint) : this(serial)
        {
            this.endPoint = endPoint;
        }
        ~AdbSocket()
        {
            this.Dispose(false);
        }
        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Both the finalizer and Dispose end here, and Close runs whatever the flag is.
        /// </summary>
        public void Dispose(bool disposing)
        {
            this.Close();
        }
        public void Close()
        {
            // Each field is copied and nulled before it is closed, so a second Close finds nothing
            // left to close. Exceptions from closing the socket are swallowed; those from closing
            // the stream are not.
            var currentSocket = socket;
            if (currentSocket != null)
            {
                socket = null;
                try
                {
                    currentSocket.Close();
                }
                catch
                {
                }
            }

            var currentStream = stream;
            if (currentStream != null)
            {
                stream = null;
                currentStream.Close();
            }
        }
        public void Cancel()
        {
            cancelled = true;
            this.Close();
        }
        private bool Connect()
        {
            try
            {
                // Any earlier socket and stream are closed first, so each Connect starts a new TCP
                // connection; Open relies on this when it reconnects after the version query.
                this.Close();
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect((EndPoint)endPoint);
                stream = new NetworkStream(socket);
                return true;
            }
            catch (SocketException exception)
            {
                // Connect returns true or rethrows the SocketException after passing it to JKN.Z,
                // so callers see connection failures as exceptions.
                JKN.Z(StringTable.Get(3840), (Exception)exception);
                throw;
            }
        }
        public void TraceTraffic(string text, bool outgoing)
        {
            bool enabled;
            MKN level;
            // The configuration switch forces tracing on with level 1; otherwise enabled comes
            // from JKN.I((MKN)2), with level 2.
            if (AdbConfiguration.Current.DL.WL)
            {
                enabled = true;
                level = (MKN)1;
            }
            else
            {
                enabled = JKN.I((MKN)2);
                level = (MKN)2;
            }

            if (enabled && ready)
            {
                JKN.Z(StringTable.Get(3889), level);
                if (outgoing)
                {
                    JKN.Z(StringTable.Get(3898), level);
                }
                else
                {
                    JKN.Z(StringTable.Get(3903), level);
                }

                JKN.I(text, level);
            }
        }
        /// <summary>
        /// Each message goes into the instance log, which ActionBase appends to its ErrorText and
        /// Result, and to JKN.I with level 17.
        /// </summary>
        public void WriteLog(string message)
        {
            log.AppendLine(message);
            JKN.I(message, (MKN)17);
        }
        public bool Open(IAsyncTaskExecution owner, bool checkVersion, bool selectDevice)
        {
            // Open returns true only with a connection that passed the optional version check and,
            // when asked, device selection.
            var connected = false;
            ready = false;
            var firstAttempt = true;
            // The loop runs until connected, until this socket or the owner is cancelled, or until
            // one of the breaks and returns below. With checkVersion, the first connection of a
            // pass carries only the version query and is closed before a second one is opened for
            // real use.
            while (!cancelled && ((owner == null || !owner.IsCancelled) && !connected))
            {
                try
                {
                    if (Connect())
                    {
                        if (checkVersion)
                        {
                            AdbResponse response = SendAndRead(StringTable.Get(3908), true);
                            this.Close();
                            if ((int)response.Status == 0)
                            {
                                int version;
                                // The version text is hex, so a reply of 001f parses to 31 and
                                // meets the minimum, while 001e (30) leads to KillServer.
                                if (int.TryParse(response.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out version))
                                {
                                    serverVersion = version;
                                    if (version >= minimumServerVersion)
                                    {
                                        ready = connected = Connect();
                                        if (connected)
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        JKN.I(StringTable.Get(3933), (MKN)1);
                                        // A version below the minimum makes the loop kill the
                                        // server, call owner.TB(1000) or Thread.Sleep(1000) and
                                        // try again. If no kill command succeeds, Open returns
                                        // false.
                                        if (KillServer())
                                        {
                                            if (owner != null)
                                            {
                                                owner.TB(1000);
                                            }
                                            else
                                            {
                                                Thread.Sleep(1000);
                                            }
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                }
                                else
                                {
                                    // Version text that does not parse is handled the same way as
                                    // a version below the minimum.
                                    JKN.I(StringTable.Get(4010), (MKN)1);
                                    if (KillServer())
                                    {
                                        if (owner != null)
                                        {
                                            owner.TB(1000);
                                        }
                                        else
                                        {
                                            Thread.Sleep(1000);
                                        }
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                // The server refused the version query; asking again would only
                                // spin, so the connection fails.
                                break;
                            }
                        }
                        else
                        {
                            // Without checkVersion, the first successful Connect is used directly.
                            ready = connected = true;
                            break;
                        }
                    }
                }
                catch (SocketException exception)
                {
                    // Any SocketException thrown in the pass lands here, including ones from the
                    // Connect calls inside KillServer. The first one triggers BW.Z, a server start
                    // and a 2000 wait before retrying; a second one ends the loop with connected
                    // false.
                    var message = StringTable.Get(4087) + exception.Message;
                    this.WriteLog(message);
                    JKN.I(string.Format(StringTable.Get(4138), endPoint.Port), (MKN)1);
                    if (firstAttempt)
                    {
                        BW.Z();
                        firstAttempt = false;
                        AdbSocket.StartServer(owner);
                        if (owner != null)
                        {
                            owner.TB(2000);
                        }
                        else
                        {
                            Thread.Sleep(2000);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            if (connected)
            {
                // Device selection runs on the same connection. If it fails, the connection is
                // closed, so the caller gets false and no open socket.
                if (selectDevice)
                {
                    if (!this.SelectDevice())
                    {
                        this.Close();
                        connected = false;
                    }
                }
            }

            return connected;
        }
        public static bool StartServer(IAsyncTaskExecution owner)
        {
            // A configured path whose file does not exist is reduced to its file name, and that
            // bare name is passed on.
            var adbPath = AdbConfiguration.Current.Tools.AdbPath;
            var adbFile = new FileInfo(adbPath);
            if (!adbFile.Exists)
            {
                adbPath = adbFile.Name;
            }

            return AdbSocket.StartServer(owner, adbPath);
        }
        public static bool StartServer(IAsyncTaskExecution owner, string adbPath)
        {
            // VQ is run directly when there is no owner and otherwise through owner.ExecuteTask;
            // the method returns whichever of the two reported.
            var startServer = new VQ(adbPath, null, null);
            var started = false;
            if (owner == null)
            {
                started = ((YMN)startServer).Run();
            }
            else
            {
                started = owner.ExecuteTask((AsyncTask)startServer);
            }

            if (started)
            {
                JKN.I(StringTable.Get(4237), (MKN)1);
            }
            else
            {
                JKN.I(StringTable.Get(4296), (MKN)17);
            }

            return started;
        }
        public bool KillServer()
        {
            var succeeded = false;
            // The seven commands are tried in order, each on its own connection, stopping at the
            // first that TrySendCommand reports as successful. False means none succeeded.
            var commands = new string[7];
            commands[0] = StringTable.Get(4349);
            commands[1] = StringTable.Get(4368);
            commands[2] = StringTable.Get(4395);
            commands[3] = StringTable.Get(4422);
            commands[4] = StringTable.Get(4449);
            commands[5] = StringTable.Get(4470);
            commands[6] = StringTable.Get(4489);
            string command;
            var index = 0;
            while (index < commands.Length)
            {
                command = commands[index];
                succeeded = TrySendCommand(command);
                if (succeeded)
                {
                    break;
                }

                index++;
            }

            return succeeded;
        }
        /// <summary>
        /// Connects, sends one command, reads its status without payload, and then closes the
        /// connection whatever the outcome.
        /// </summary>
        private bool TrySendCommand(string command)
        {
            var succeeded = false;
            if (Connect())
            {
                if (this.Send(command))
                {
                    try
                    {
                        succeeded = ReadResponse(false).Status == YW.I;
                    }
                    catch (IOException)
                    {
                        // An IOException while reading the status also counts as success.
                        succeeded = true;
                    }
                }

                this.Close();
            }

            return succeeded;
        }
        public bool SelectDevice()
        {
            var selected = false;
            string command;
            // With a serial, the command is formatted around it; without one, a fixed StringTable
            // command is sent. Only the status is read, and success means it was recorded as YW.I.
            if (!String.IsNullOrEmpty(serial))
            {
                command = String.Format(StringTable.Get(4514), serial);
            }
            else
            {
                command = StringTable.Get(4551);
            }

            if (this.Send(command))
            {
                selected = ReadResponse(false).Status == YW.I;
            }

            return selected;
        }
        private AdbResponse SendAndRead(string command, bool readPayload)
        {
            if (this.Send(command))
            {
                return ReadResponse(readPayload);
            }

            // A failed send produces a YW.Z response with fixed text instead of reading from the
            // stream.
            return new AdbResponse(YW.Z, StringTable.Get(4588));
        }
        public bool Send(string command)
        {
            // After Cancel, nothing is written and false is returned.
            if (cancelled)
            {
                return false;
            }

            var sent = false;
            this.TraceTraffic(command, true);
            var request = EncodeRequest(command);
            try
            {
                // Success needs Write to report the full request length, and Flush runs even when
                // the write came up short. Only SocketException is caught here.
                sent = this.Write(request, 0, request.Length);
                this.Flush();
            }
            catch (SocketException)
            {
                this.WriteLog(StringTable.Get(4653));
            }

            return sent;
        }
        /// <summary>
        /// With readPayload false, a status matching okayResponse ends the read, while any other
        /// status still reads a length and payload.
        /// </summary>
        public AdbResponse ReadResponse(bool readPayload)
        {
            return ReadStatusAndPayload(readPayload);
        }
        /// <summary>
        /// Clears the accumulated log that Log, and through it ActionBase's ErrorText and Result,
        /// return.
        /// </summary>
        public void Reset()
        {
            log.Length = 0;
        }
        public bool ReadLines(LineReceivedHandler onLine)
        {
            if (cancelled)
            {
                return false;
            }

            // The status is read first, without payload; only a status recorded as YW.I lets the
            // call succeed.
            lastResponse = ReadResponse(false);
            var succeeded = lastResponse.Status == YW.I;
            var output = new StringBuilder();
            var reader = new StreamReader(stream);
            string line;
            // Lines are read until the stream ends or Cancel is called; the cancel check runs only
            // between lines.
            while (!this.IsCancelled && (line = reader.ReadLine()) != null)
            {
                // Each line keeps its line break, so callers that split on newlines get the lines.
                output.AppendLine(line);
                if (onLine != null)
                {
                    onLine.Invoke(line);
                }

                this.TraceTraffic(line, false);
            }

            lastResponse.Text = output.ToString();
            // Even with a matching status, output containing any of four StringTable markers,
            // compared case-insensitively, turns the result into false. lastResponse keeps the
            // full text either way.
            if (succeeded)
            {
                if (!String.IsNullOrEmpty(lastResponse.Text))
                {
                    if (lastResponse.Text.IndexOf(StringTable.Get(2657), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        succeeded = false;
                    }
                    else if (lastResponse.Text.IndexOf(StringTable.Get(4716), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        succeeded = false;
                    }
                    else if (lastResponse.Text.IndexOf(StringTable.Get(4729), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        succeeded = false;
                    }
                    else if (lastResponse.Text.IndexOf(StringTable.Get(4744), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        succeeded = false;
                    }
                }
            }

            return succeeded;
        }
        private AdbResponse ReadStatusAndPayload(bool readPayload)
        {
            // After SB.I(ref response), Text starts as EQ.I, and a cancelled socket returns that
            // unchanged without touching the stream.
            AdbResponse response = default(AdbResponse);
            SB.I(ref response);
            response.Text = EQ.I;
            if (cancelled)
            {
                return response;
            }

            var status = new byte[4];
            if (this.FillBuffer(status))
            {
                // The four status bytes are compared with okayResponse. Any other status is
                // traced, logged with the serial and port, and marked YW.Z. It also turns
                // readPayload on, so the length-prefixed text after it is read into Text.
                if (SEN.I(status, okayResponse))
                {
                    response.Status = YW.I;
                }
                else
                {
                    string statusText = this.TextEncoding.GetString(status);
                    this.TraceTraffic(statusText, false);
                    this.WriteLog(String.Format(StringTable.Get(4773), statusText, serial, endPoint.Port));
                    response.Status = YW.Z;
                    readPayload = true;
                }
            }
            else
            {
                // If the four status bytes cannot be filled, the response is YW.LL and no payload
                // read is attempted.
                readPayload = false;
                response.Status = YW.LL;
                this.WriteLog(StringTable.Get(4864));
            }

            if (!cancelled)
            {
                if (readPayload)
                {
                    var lengthBytes = new byte[4];
                    if (this.FillBuffer(lengthBytes))
                    {
                        string lengthText = this.TextEncoding.GetString(lengthBytes);
                        int length;
                        // The length is four bytes of hex text: 000c reads a 12-byte payload, and
                        // 0000 gives empty Text.
                        if (int.TryParse(lengthText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out length))
                        {
                            if (length > 0)
                            {
                                var payload = new byte[length];
                                if (this.FillBuffer(payload))
                                {
                                    response.Text = this.TextEncoding.GetString(payload);
                                    this.TraceTraffic(response.Text, false);
                                }
                                else
                                {
                                    response.Status = YW.WL;
                                    this.WriteLog(StringTable.Get(4917));
                                }
                            }
                            else
                            {
                                response.Text = String.Empty;
                            }
                        }
                        else
                        {
                            // Length text that is not hex is kept as Text. Its status becomes 0
                            // when it equals StringTable 4974 and 1 otherwise, cast to YW.
                            this.TraceTraffic(lengthText, false);
                            int statusCode;
                            if (String.Equals(lengthText, StringTable.Get(4974), StringComparison.Ordinal))
                            {
                                statusCode = 0;
                            }
                            else
                            {
                                statusCode = 1;
                            }

                            response.Status = (YW)statusCode;
                            response.Text = lengthText;
                        }
                    }
                    else
                    {
                        response.Status = YW.QL;
                        this.WriteLog(StringTable.Get(4983));
                    }

                    // A cancel during the length or payload read replaces whatever status was set
                    // with YW.DL.
                    if (cancelled)
                    {
                        response.Status = YW.DL;
                    }
                }
            }

            return response;
        }
        internal bool FillBuffer(byte[] buffer)
        {
            // True only when XKN.I returns exactly buffer.Length; any shorter count is a failure.
            return XKN.I(stream, buffer, 0, buffer.Length) == buffer.Length;
        }
        private byte[] EncodeRequest(string command)
        {
            byte[] request;
            try
            {
                // Byte counts come from TextEncoding, so the prefix holds the encoded length, not
                // the character count. Four bytes are reserved in front for the formatted length:
                // a 12-byte command gives a 16-byte request, with the command starting at offset
                // 4.
                int byteCount = this.TextEncoding.GetByteCount(command);
                request = new byte[byteCount + 4];
                var lengthText = byteCount.ToString(StringTable.Get(5038));
                this.TextEncoding.GetBytes(lengthText, 0, lengthText.Length, request, 0);
                this.TextEncoding.GetBytes(command, 0, command.Length, request, 4);
            }
            catch (EncoderFallbackException)
            {
                // A command the encoding cannot represent yields PB.I instead of an exception.
                return PB.I;
            }

            return request;
        }
        public void Flush()
        {
            stream.Flush();
        }
        internal int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }
        public bool WriteStruct(object value)
        {
            return XKN.I(stream, value);
        }
        public bool Write(byte[] buffer, int offset, int count)
        {
            int written = XKN.Z(stream, buffer, offset, count);
            return written == count;
        }
        public int ReadFully(byte[] buffer, int offset, int count)
        {
            return XKN.I(stream, buffer, offset, count);
        }
        public bool ReadStruct<T>(out T value)
        {
            value = default(T);
            return XKN.I<T>(stream, ref value);
        }
        public int ReadData(byte[] buffer, int offset, int count)
        {
            return XKN.I(stream, buffer, offset, count);
        }
        public System.IO.Stream GetStream()
        {
            return stream;
        }
        public bool IsCancelled
        {
            get
            {
                return cancelled;
            }
        }
        public string Serial
        {
            get
            {
                return serial;
            }
            set
            {
                serial = value;
            }
        }
        public AdbResponse LastResponse
        {
            get
            {
                return lastResponse;
            }
        }
        public Socket CurrentSocket
        {
            get
            {
                return socket;
            }
        }
        public string Log
        {
            get
            {
                return log.ToString();
            }
        }
        public Encoding TextEncoding
        {
            get
            {
                return encoding;
            }
            set
            {
                encoding = value;
            }
        }
    }
    /// <summary>
    /// Status and text of one reply. Text comes from the payload, from length text that is not hex,
    /// or from the lines ReadLines collected.
    /// </summary>
    internal struct AdbResponse
    {
        public string Text;
        public YW Status;
        public AdbResponse(YW status, string text)
        {
            Status = status;
            this.Text = text;
        }
    }
    /// <summary>
    /// Each helper builds its task, calls Run through YMN and returns the task whatever Run
    /// returned, so callers read the outcome from the task itself.
    /// </summary>
    public static class AndroidAppHelper
    {
        public static AppUninstallTask UnInstallApp(string target, string argument, AndroidAppUninstallOptions mode, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
        {
            var command = new AppUninstallTask(target, argument, mode, completed, userState);
            ((YMN)command).Run();
            return command;
        }
        public static AppInstallTask InstallApp(string serial, IStreamSource package, AndroidAppInstallMedia location, AndroidAppInstallOptions options, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
        {
            var command = new AppInstallTask(serial, package, location, options, completed, userState);
            ((YMN)command).Run();
            return command;
        }
        public static AppMovePlaceTask MoveAppPlace(string serial, string apkPath, AndroidAppInstallMedia location, AndroidAppInstallOptions options, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
        {
            var command = new AppMovePlaceTask(serial, apkPath, location, options, completed, userState);
            ((YMN)command).Run();
            return command;
        }
    }
}
