/*
 * Turns an embedded resource stream into a byte array, DES-decrypting and then
 * deflate-decompressing it as a flag byte in its header directs. ReadLocked takes a single lock
 * because both stages write into two static MemoryStream buffers shared by every caller; Unpack
 * takes no lock of its own. When neither stage is flagged, the bytes after the header are returned
 * as they are.
 */
namespace AdbHelper
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Security;
    using System.Security.Cryptography;

    /// <summary>
    /// Unpacks an embedded resource that may be encrypted and/or compressed.
    /// </summary>
    internal class ResourceDecoder
    {
        private static readonly object _lock;
        private static readonly MemoryStream _decryptBuffer;
        private static readonly MemoryStream _inflateBuffer;

        static ResourceDecoder()
        {
            _decryptBuffer = new MemoryStream(0);
            _inflateBuffer = new MemoryStream(0);
            _lock = new object();
        }

        /// <summary>
        /// Parses the 16 hex digits that follow PublicKeyToken= in the assembly's full name into 8
        /// bytes, most significant first. It returns null when the name has no token, when the
        /// token is null, or when parsing fails.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                string fullName = assembly.FullName;
                int index = fullName.IndexOf("PublicKeyToken=");
                if (index < 0)
                {
                    index = fullName.IndexOf("publickeytoken=");
                }
                if (index < 0)
                {
                    return null;
                }
                index += 15;
                if (fullName[index] == 'n' || fullName[index] == 'N')
                {
                    return null;
                }
                string token = fullName.Substring(index, 16);
                long value = long.Parse(token, NumberStyles.HexNumber);
                byte[] bytes = BitConverter.GetBytes(value);
                Array.Reverse(bytes);
                return bytes;
            }
            catch
            {
            }
            return null;
        }

        internal static byte[] ReadLocked(Stream input)
        {
            lock (_lock)
            {
                return Unpack(97L, input);
            }
        }

        internal static byte[] Read(long seed, Stream input)
        {
            try
            {
                return ReadLocked(input);
            }
            catch (HostProtectionException)
            {
                // If the locked call raises HostProtectionException, Unpack is called directly,
                // without the lock around the shared buffers.
                return Unpack(97L, input);
            }
        }

        internal static byte[] Unpack(long seed, Stream input)
        {
            Stream source = input;
            MemoryStream result = null;
            // The first three header bytes are skipped, and the fourth, bitwise inverted, holds
            // the flags: 2 selects decryption and 8 selects decompression.
            for (int i = 1; i < 4; i++)
            {
                input.ReadByte();
            }
            ushort flags = (ushort)input.ReadByte();
            flags = (ushort)~flags;

            if ((flags & 2) != 0)
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] iv = new byte[8];
                input.Read(iv, 0, 8);
                des.IV = iv;
                byte[] key = new byte[8];
                input.Read(key, 0, 8);
                bool emptyKey = true;
                foreach (byte b in key)
                {
                    if (b != 0)
                    {
                        emptyKey = false;
                        break;
                    }
                }
                if (emptyKey)
                {
                    // When the eight key bytes read from the stream are all zero, the key is taken
                    // from the executing assembly's public key token instead.
                    key = GetPublicKeyToken(Assembly.GetExecutingAssembly());
                }
                des.Key = key;
                _decryptBuffer.Position = 0L;
                ICryptoTransform decryptor = des.CreateDecryptor();
                int blockSize = decryptor.InputBlockSize;
                byte[] outputBlock = new byte[decryptor.OutputBlockSize];
                byte[] inputBlock = new byte[decryptor.InputBlockSize];
                int position = (int)input.Position;
                // Blocks are decrypted while more than one full block remains past the current
                // position. The last block or less goes to TransformFinalBlock, which also removes
                // the padding.
                while (position + blockSize < input.Length)
                {
                    input.Read(inputBlock, 0, blockSize);
                    int count = decryptor.TransformBlock(inputBlock, 0, blockSize, outputBlock, 0);
                    _decryptBuffer.Write(outputBlock, 0, count);
                    position += blockSize;
                }
                input.Read(inputBlock, 0, (int)(input.Length - position));
                byte[] lastBlock = decryptor.TransformFinalBlock(inputBlock, 0, (int)(input.Length - position));
                _decryptBuffer.Write(lastBlock, 0, lastBlock.Length);
                source = _decryptBuffer;
                source.Position = 0L;
                result = _decryptBuffer;
            }

            if ((flags & 8) != 0)
            {
                _inflateBuffer.Position = 0L;
                // Decompression reads from the decrypted buffer when decryption ran, and otherwise
                // from the input stream at its current position.
                DeflateStream inflater = new DeflateStream(source, CompressionMode.Decompress);
                int chunkSize = 1000;
                byte[] chunk = new byte[chunkSize];
                int read;
                do
                {
                    read = inflater.Read(chunk, 0, chunkSize);
                    if (read > 0)
                    {
                        _inflateBuffer.Write(chunk, 0, read);
                    }
                } while (read >= chunkSize);
                result = _inflateBuffer;
            }

            if (result != null)
            {
                return result.ToArray();
            }
            // With neither flag set, the rest of the input after the four header bytes is
            // returned. The checked cast makes a length beyond int range throw OverflowException.
            byte[] raw = new byte[checked((int)(input.Length - input.Position))];
            input.Read(raw, 0, raw.Length);
            return raw;
        }
    }
}
