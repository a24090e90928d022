using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using A;
namespace A
{
    internal class TW : IDisposable
    {
        /// <summary>
        /// Servers reporting a version below 31 are asked to restart and the version is checked
        /// again.
        /// </summary>
        private const int minimumServerVersion = 31;
        private static readonly Encoding defaultEncoding;
        private static readonly byte[] okayResponse;
        /// <summary>
        /// Last server version seen, shared by all instances.
        /// </summary>
        internal static int ay;
        private Socket socket;
        private string serial;
        private bool cancelled;
        private bool ready;
        private NetworkStream stream;
        private StringBuilder log;
        private GW lastResponse;
        private IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, 5037);
        private Encoding encoding = defaultEncoding;
        public TW(string serial)
        {
            this.serial = serial;
            log = new StringBuilder();
        }
        public TW(string serial, IPEndPoint endPoint) : this(serial)
        {
            this.endPoint = endPoint;
        }
        ~TW()
        {
            this.I(false);
        }
        public void Dispose()
        {
            this.I(true);
            System.GC.SuppressFinalize((object)this);
        }
        /// <summary>
        /// Both dispose paths only close the socket and stream. No other state is released.
        /// </summary>
        public void I(bool disposing)
        {
            this.I();
        }
        public void I()
        {
            // Fields are cleared before closing, so repeated calls, and calls from the finalizer,
            // don't close the same object twice.
            var currentSocket = socket;
            if (currentSocket != null)
            {
                socket = XB.I;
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
                stream = NB.I;
                currentStream.Close();
            }
        }
        public void Z()
        {
            // Once set, cancelled is never cleared. Every later send or read on this instance
            // returns early.
            cancelled = true;
            this.I();
        }
        private bool Connect()
        {
            try
            {
                // Any previous connection is closed first. The server serves one request per
                // connection, so each new request reconnects.
                this.I();
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect((EndPoint)endPoint);
                stream = new NetworkStream(socket);
                return true;
            }
            catch (SocketException exception)
            {
                JKN.Z(NQ.I(3840), (Exception)exception);
                throw;
            }
        }
        public void I(string text, bool outgoing)
        {
            bool enabled;
            MKN level;
            if (OZW.Z.DL.WL)
            {
                enabled = true;
                level = (MKN)1;
            }
            else
            {
                enabled = JKN.I((MKN)2);
                level = (MKN)2;
            }

            // Traffic is only logged after a connection is ready, which keeps version probing out
            // of the trace.
            if (enabled && ready)
            {
                JKN.Z(NQ.I(3889), level);
                if (outgoing)
                {
                    JKN.Z(NQ.I(3898), level);
                }
                else
                {
                    JKN.Z(NQ.I(3903), level);
                }

                JKN.I(text, level);
            }
        }
        public void I(string message)
        {
            log.AppendLine(message);
            JKN.I(message, (MKN)17);
        }
        /// <summary>
        /// Connects with retries until connected, cancelled or the owner stops. With a version
        /// check, the version query uses its own connection, which is then closed and reopened for
        /// the real request.
        /// </summary>
        public bool I(GJN owner, bool checkVersion, bool selectDevice)
        {
            var connected = false;
            ready = false;
            var firstAttempt = true;
            while (!cancelled && ((owner == null || !((XJN)owner).ZL) && !connected))
            {
                try
                {
                    if (Connect())
                    {
                        if (checkVersion)
                        {
                            GW response = SendAndRead(NQ.I(3908), true);
                            this.I();
                            // The version reply is a hex payload. For example, "001f" parses to
                            // 31.
                            if ((int)response.bi == 0)
                            {
                                int version;
                                if (int.TryParse(response.I, NumberStyles.HexNumber, (IFormatProvider)CultureInfo.InvariantCulture, out version))
                                {
                                    ay = version;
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
                                        JKN.I(NQ.I(3933), (MKN)1);
                                        // A server below the minimum is asked to restart, then the
                                        // loop waits one second and retries. If no restart command
                                        // is accepted, the method gives up.
                                        if (cj())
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
                                    JKN.I(NQ.I(4010), (MKN)1);
                                    if (cj())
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
                            ready = connected = true;
                            break;
                        }
                    }
                }
                catch (SocketException exception)
                {
                    var message = AQ.I(NQ.I(4087), exception.Message);
                    this.I(message);
                    JKN.I(string.Format(NQ.I(4138), endPoint.Port), (MKN)1);
                    // Only the first socket failure triggers a server start and a two-second wait.
                    // A second failure ends the loop with connected still false.
                    if (firstAttempt)
                    {
                        BW.Z();
                        firstAttempt = false;
                        TW.Z(owner);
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
                // Device selection runs on the same connection. If it fails, the socket is closed
                // and the result becomes false.
                if (selectDevice)
                {
                    if (!this.DL())
                    {
                        this.I();
                        connected = false;
                    }
                }
            }

            return connected;
        }
        public static bool Z(GJN owner)
        {
            var adbPath = OZW.Z.Z.XL;
            var adbFile = new FileInfo(adbPath);
            if (!adbFile.Exists)
            {
                // If the configured adb path doesn't exist, only the file name is used, leaving
                // lookup to the process search path.
                adbPath = adbFile.Name;
            }

            var started = TW.I(owner, adbPath);
            return started;
        }
        public static bool I(GJN owner, string adbPath)
        {
            var startServer = new VQ(adbPath, null, QB.I);
            var started = false;
            if (owner == null)
            {
                started = ((YMN)startServer).PL();
            }
            else
            {
                started = owner.NB((XJN)startServer);
            }

            if (started)
            {
                JKN.I(NQ.I(4237), (MKN)1);
            }
            else
            {
                JKN.I(NQ.I(4296), (MKN)17);
            }

            return started;
        }
        /// <summary>
        /// Tries each restart command in order and stops at the first the server accepts.
        /// </summary>
        public bool cj()
        {
            var succeeded = false;
            var commands = RQ.I(7);
            commands[0] = NQ.I(4349);
            commands[1] = NQ.I(4368);
            commands[2] = NQ.I(4395);
            commands[3] = NQ.I(4422);
            commands[4] = NQ.I(4449);
            commands[5] = NQ.I(4470);
            commands[6] = NQ.I(4489);
            string command;
            var index = 0;
            while (index < (int)MQ.I(commands))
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
        private bool TrySendCommand(string command)
        {
            var succeeded = false;
            if (Connect())
            {
                if (this.Z(command))
                {
                    try
                    {
                        succeeded = cg(false).bi == YW.I;
                    }
                    catch (IOException)
                    {
                        // The server may drop the connection while restarting, so an IO error on
                        // the reply counts as accepted.
                        succeeded = true;
                    }
                }

                this.I();
            }

            return succeeded;
        }
        public bool DL()
        {
            var selected = false;
            string command;
            // With a serial, that device is targeted. With none, a generic transport command is
            // sent.
            if (!String.IsNullOrEmpty(serial))
            {
                command = String.Format(NQ.I(4514), serial);
            }
            else
            {
                command = NQ.I(4551);
            }

            if (this.Z(command))
            {
                selected = cg(false).bi == YW.I;
            }

            return selected;
        }
        private GW SendAndRead(string command, bool readPayload)
        {
            if (this.Z(command))
            {
                var response = cg(readPayload);
                return response;
            }

            return new GW(YW.Z, NQ.I(4588));
        }
        public bool Z(string command)
        {
            if (cancelled)
            {
                return false;
            }

            var sent = false;
            this.I(command, true);
            // EncodeRequest returns the fallback array when the command can't be encoded.
            var request = EncodeRequest(command);
            try
            {
                sent = this.Z(request, 0, (int)HQ.I(request));
                this.LL();
            }
            catch (SocketException)
            {
                this.I(NQ.I(4653));
            }

            return sent;
        }
        public GW cg(bool readPayload)
        {
            var response = ReadResponse(readPayload);
            return response;
        }
        public void cn()
        {
            log.Length = 0;
        }
        /// <summary>
        /// Reads the status, then streams the remaining lines until the server closes the
        /// connection. An OKAY status still becomes a failure if the text contains any of the
        /// listed failure markers.
        /// </summary>
        public bool I(ZW onLine)
        {
            if (cancelled)
            {
                return false;
            }

            lastResponse = cg(false);
            var succeeded = lastResponse.bi == YW.I;
            var output = new StringBuilder();
            var reader = new StreamReader((Stream)stream);
            string line;
            while (!this.IsCancelled && (line = reader.ReadLine()) != null)
            {
                // Each line keeps its line break, so callers that split on newlines get the lines.
                output.AppendLine(line);
                if (onLine != null)
                {
                    onLine.Invoke(line);
                }

                this.I(line, false);
            }

            lastResponse.I = output.ToString();
            if (succeeded)
            {
                if (!String.IsNullOrEmpty(lastResponse.I))
                {
                    if (lastResponse.I.IndexOf(NQ.I(2657), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        succeeded = false;
                    }
                    else if (lastResponse.I.IndexOf(NQ.I(4716), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        succeeded = false;
                    }
                    else if (lastResponse.I.IndexOf(NQ.I(4729), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        succeeded = false;
                    }
                    else if (lastResponse.I.IndexOf(NQ.I(4744), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        succeeded = false;
                    }
                }
            }

            return succeeded;
        }
        private GW ReadResponse(bool readPayload)
        {
            GW response = default(GW);
            SB.I(ref response);
            response.I = EQ.I;
            if (cancelled)
            {
                return response;
            }

            // Every reply starts with a 4-byte status. A status other than OKAY forces a payload
            // read, because the server follows it with a length-prefixed message.
            var status = ZQ.I(4);
            if (this.I(status))
            {
                if (SEN.I(status, okayResponse))
                {
                    response.bi = YW.I;
                }
                else
                {
                    string statusText = this.TextEncoding.GetString(status);
                    this.I(statusText, false);
                    this.I(String.Format(NQ.I(4773), statusText, serial, endPoint.Port));
                    response.bi = YW.Z;
                    readPayload = true;
                }
            }
            else
            {
                // A short read on the status means the connection failed, so no payload is
                // attempted.
                readPayload = false;
                response.bi = YW.LL;
                this.I(NQ.I(4864));
            }

            if (!cancelled)
            {
                if (readPayload)
                {
                    var lengthBytes = ZQ.I(4);
                    if (this.I(lengthBytes))
                    {
                        string lengthText = this.TextEncoding.GetString(lengthBytes);
                        int length;
                        // The payload length is 4 hex digits. For example, "000c" means 12 bytes.
                        // A zero length gives an empty string.
                        if (int.TryParse(lengthText, NumberStyles.HexNumber, (IFormatProvider)CultureInfo.InvariantCulture, out length))
                        {
                            if (length > 0)
                            {
                                var payload = ZQ.I(length);
                                if (this.I(payload))
                                {
                                    response.I = this.TextEncoding.GetString(payload);
                                    this.I(response.I, false);
                                }
                                else
                                {
                                    response.bi = YW.WL;
                                    this.I(NQ.I(4917));
                                }
                            }
                            else
                            {
                                response.I = String.Empty;
                            }
                        }
                        else
                        {
                            // If the length field isn't hex, it is treated as a second status
                            // word. Matching the expected word gives status code 0, and anything
                            // else gives 1.
                            this.I(lengthText, false);
                            int statusCode;
                            if (String.Equals(lengthText, NQ.I(4974), StringComparison.Ordinal))
                            {
                                statusCode = 0;
                            }
                            else
                            {
                                statusCode = 1;
                            }

                            response.bi = (YW)statusCode;
                            response.I = lengthText;
                        }
                    }
                    else
                    {
                        response.bi = YW.QL;
                        this.I(NQ.I(4983));
                    }

                    // Cancellation during the read overrides whatever status was decoded.
                    if (cancelled)
                    {
                        response.bi = YW.DL;
                    }
                }
            }

            return response;
        }
        internal bool I(byte[] buffer)
        {
            return XKN.I(stream, buffer, 0, (int)HQ.I(buffer)) == (int)HQ.I(buffer);
        }
        private byte[] EncodeRequest(string command)
        {
            byte[] request;
            try
            {
                // The prefix counts encoded bytes, not characters. For example, "host:version" is
                // 12 bytes and gets the prefix "000c".
                int byteCount = this.TextEncoding.GetByteCount(command);
                request = ZQ.I(byteCount + 4);
                var lengthText = byteCount.ToString(NQ.I(5038));
                this.TextEncoding.GetBytes(lengthText, 0, lengthText.Length, request, 0);
                this.TextEncoding.GetBytes(command, 0, command.Length, request, 4);
            }
            catch (EncoderFallbackException)
            {
                return PB.I;
            }

            return request;
        }
        public void LL()
        {
            stream.Flush();
        }
        internal int I(byte[] buffer, int offset, int count)
        {
            int read = stream.Read(buffer, offset, count);
            return read;
        }
        public bool I(object value)
        {
            return XKN.I(stream, value);
        }
        public bool Z(byte[] buffer, int offset, int count)
        {
            int written = XKN.Z(stream, buffer, offset, count);
            return written == count;
        }
        public int co(byte[] buffer, int offset, int count)
        {
            var read = XKN.I(stream, buffer, offset, count);
            return read;
        }
        public bool I<T>(out T value)
        {
            value = default(T);
            var succeeded = XKN.I<T>(stream, ref value);
            return succeeded;
        }
        public int DL(byte[] buffer, int offset, int count)
        {
            int read = XKN.I(stream, buffer, offset, count);
            return read;
        }
        public System.IO.Stream ci()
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
        public GW LastResponse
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
                string text = log.ToString();
                return text;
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
    /// A reply's status together with its payload or error text.
    /// </summary>
    internal struct GW
    {
        public string I;
        public YW bi;
        public GW(YW status, string text)
        {
            bi = status;
            this.I = text;
        }
    }
    /// <summary>
    /// Helpers that build a command and run it synchronously before returning it, so the caller
    /// gets a finished command.
    /// </summary>
    public static class EW
    {
        public static KW I(string target, string argument, IW mode, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
        {
            var command = new KW(target, argument, mode, completed, userState);
            ((YMN)command).PL();
            return command;
        }
        public static FW I(string serial, KDN package, XW location, NW options, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
        {
            var command = new FW(serial, package, location, options, completed, userState);
            ((YMN)command).PL();
            return command;
        }
        public static CW I(string serial, string apkPath, XW location, NW options, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
        {
            var command = new CW(serial, apkPath, location, options, completed, userState);
            ((YMN)command).PL();
            return command;
        }
    }
}
