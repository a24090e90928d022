// A stand-in for an Android device, for running and testing the library without one.
// The real adb server reaches it over loopback TCP (`adb connect 127.0.0.1:PORT`) and fastboot as
// `tcp:127.0.0.1:PORT`. It serves `shell:` and `sync:` streams and fastboot's getvar and reboot,
// over the files of one folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn
{
    public sealed class StandInDevice : IDisposable
    {
        private const uint CNXN = 0x4E584E43, OPEN = 0x4E45504F, OKAY = 0x59414B4F, WRTE = 0x45545257, CLSE = 0x45534C43;
        private const int ChunkSize = 64 * 1024;

        private readonly TcpListener adbListener;
        private readonly TcpListener fastbootListener;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// Listens on loopback; a port of 0 takes a free one, which AdbPort and FastbootPort tell.
        /// </summary>
        public StandInDevice(string folder, int adbPort, int fastbootPort)
        {
            this.Shell = new DeviceShell(folder);
            this.adbListener = new TcpListener(IPAddress.Loopback, adbPort);
            this.fastbootListener = new TcpListener(IPAddress.Loopback, fastbootPort);
        }

        public DeviceShell Shell { get; }

        public int AdbPort => ((IPEndPoint)this.adbListener.LocalEndpoint).Port;

        public int FastbootPort => ((IPEndPoint)this.fastbootListener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: StandInDevice FOLDER ADB_PORT FASTBOOT_PORT");
                Environment.Exit(2);
            }
            StandInDevice device = new StandInDevice(args[0], int.Parse(args[1]), int.Parse(args[2]));
            device.Start();
            Console.WriteLine("adb: 127.0.0.1:{0}  fastboot: tcp:127.0.0.1:{1}", device.AdbPort, device.FastbootPort);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            this.adbListener.Start();
            this.fastbootListener.Start();
            this.AcceptLoop(this.adbListener, this.ServeAdb);
            this.AcceptLoop(this.fastbootListener, this.ServeFastboot);
        }

        public void Dispose()
        {
            this.adbListener.Stop();
            this.fastbootListener.Stop();
            lock (this.clients)
            {
                foreach (TcpClient client in this.clients)
                {
                    client.Close();
                }
            }
        }

        private void AcceptLoop(TcpListener listener, Action<Stream> serve)
        {
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    lock (this.clients)
                    {
                        this.clients.Add(client);
                    }
                    new Thread(() =>
                    {
                        try
                        {
                            serve(client.GetStream());
                        }
                        catch (Exception)
                        {
                            // The peer went away.
                        }
                        finally
                        {
                            client.Close();
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        // ---- adb ----

        private sealed class AdbStream
        {
            public uint LocalId, RemoteId;
            public readonly Queue<byte[]> Outgoing = new Queue<byte[]>();
            public bool AwaitingOkay, CloseWhenDrained;
            public SyncSession Sync;
        }

        private void ServeAdb(Stream net)
        {
            Dictionary<uint, AdbStream> streams = new Dictionary<uint, AdbStream>();
            uint nextId = 1;
            byte[] header = new byte[24];
            while (ReadFully(net, header, 24))
            {
                uint command = BitConverter.ToUInt32(header, 0);
                uint arg0 = BitConverter.ToUInt32(header, 4);
                uint arg1 = BitConverter.ToUInt32(header, 8);
                byte[] data = new byte[BitConverter.ToUInt32(header, 12)];
                if (!ReadFully(net, data, data.Length))
                {
                    return;
                }
                AdbStream stream;
                switch (command)
                {
                    case CNXN:
                        Send(net, CNXN, 0x01000001, 256 * 1024, Encoding.ASCII.GetBytes(this.Shell.Banner()));
                        break;
                    case OPEN:
                        stream = new AdbStream { LocalId = nextId++, RemoteId = arg0 };
                        streams[stream.LocalId] = stream;
                        Send(net, OKAY, stream.LocalId, stream.RemoteId, null);
                        string service = Encoding.UTF8.GetString(data).TrimEnd('\0');
                        if (service.StartsWith("shell:", StringComparison.Ordinal))
                        {
                            Enqueue(stream, Encoding.UTF8.GetBytes(this.Shell.Run(service.Substring(6))));
                            stream.CloseWhenDrained = true;
                        }
                        else if (service == "sync:")
                        {
                            stream.Sync = new SyncSession(this.Shell);
                        }
                        else
                        {
                            stream.CloseWhenDrained = true;
                        }
                        Pump(net, streams, stream);
                        break;
                    case WRTE:
                        if (streams.TryGetValue(arg1, out stream))
                        {
                            Send(net, OKAY, stream.LocalId, stream.RemoteId, null);
                            // Bytes written to a shell: stream are acknowledged and dropped, since
                            // the command already ran when the stream opened; a real shell passes
                            // them to the running process as input.
                            if (stream.Sync != null)
                            {
                                Enqueue(stream, stream.Sync.Feed(data, out bool quit));
                                stream.CloseWhenDrained |= quit;
                            }
                            Pump(net, streams, stream);
                        }
                        break;
                    case OKAY:
                        if (streams.TryGetValue(arg1, out stream))
                        {
                            stream.AwaitingOkay = false;
                            Pump(net, streams, stream);
                        }
                        break;
                    case CLSE:
                        streams.Remove(arg1);
                        break;
                }
            }
        }

        private static void Enqueue(AdbStream stream, byte[] bytes)
        {
            for (int offset = 0; offset < bytes.Length; offset += ChunkSize)
            {
                byte[] chunk = new byte[Math.Min(ChunkSize, bytes.Length - offset)];
                Array.Copy(bytes, offset, chunk, 0, chunk.Length);
                stream.Outgoing.Enqueue(chunk);
            }
        }

        /// <summary>
        /// Sends the next chunk once the server has acknowledged the last; closes the stream when
        /// all is sent and nothing more will come.
        /// </summary>
        private static void Pump(Stream net, Dictionary<uint, AdbStream> streams, AdbStream stream)
        {
            if (stream.AwaitingOkay)
            {
                return;
            }
            if (stream.Outgoing.Count > 0)
            {
                Send(net, WRTE, stream.LocalId, stream.RemoteId, stream.Outgoing.Dequeue());
                stream.AwaitingOkay = true;
            }
            else if (stream.CloseWhenDrained)
            {
                Send(net, CLSE, stream.LocalId, stream.RemoteId, null);
                streams.Remove(stream.LocalId);
            }
        }

        private static void Send(Stream net, uint command, uint arg0, uint arg1, byte[] data)
        {
            data = data ?? new byte[0];
            byte[] message = new byte[24 + data.Length];
            BitConverter.GetBytes(command).CopyTo(message, 0);
            BitConverter.GetBytes(arg0).CopyTo(message, 4);
            BitConverter.GetBytes(arg1).CopyTo(message, 8);
            BitConverter.GetBytes((uint)data.Length).CopyTo(message, 12);
            BitConverter.GetBytes(command ^ 0xFFFFFFFF).CopyTo(message, 20);
            data.CopyTo(message, 24);
            net.Write(message, 0, message.Length);
        }

        private static bool ReadFully(Stream net, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = net.Read(buffer, done, count - done);
                if (read <= 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        // ---- fastboot ----

        private void ServeFastboot(Stream net)
        {
            byte[] handshake = new byte[4];
            if (!ReadFully(net, handshake, 4) || Encoding.ASCII.GetString(handshake) != "FB01")
            {
                return;
            }
            net.Write(Encoding.ASCII.GetBytes("FB01"), 0, 4);
            byte[] lengthBytes = new byte[8];
            while (ReadFully(net, lengthBytes, 8))
            {
                Array.Reverse(lengthBytes);
                byte[] request = new byte[BitConverter.ToInt64(lengthBytes, 0)];
                if (!ReadFully(net, request, request.Length))
                {
                    return;
                }
                // Each request gets exactly one reply, with no INFO lines and no data phase, so
                // fastboot commands that need more than one reply, such as download, are not
                // served as a device would serve them.
                byte[] answer = Encoding.ASCII.GetBytes(this.Shell.Fastboot(Encoding.ASCII.GetString(request)));
                byte[] answerLength = BitConverter.GetBytes((long)answer.Length);
                Array.Reverse(answerLength);
                net.Write(answerLength, 0, 8);
                net.Write(answer, 0, answer.Length);
            }
        }
    }
}
