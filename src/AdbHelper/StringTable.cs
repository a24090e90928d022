/*
 * Loads one embedded resource when the type is first used, passes it through ResourceDecoder.Read
 * and keeps the resulting bytes in _data. Get then reads a length-prefixed UTF-16 string at a byte
 * offset into that array and returns the interned string.
 */
namespace AdbHelper
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Reads the strings stored in the embedded string resource.
    /// </summary>
    internal class StringTable
    {
        internal static readonly byte[] _data;

        static StringTable()
        {
            if (_data == null)
            {
                string name = "QWRiSGVscGVyJA==";
                byte[] nameBytes = Convert.FromBase64String(name);
                name = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                _data = ResourceDecoder.Read(97L, stream);
            }
        }

        /// <summary>
        /// Get the string stored at the given offset.
        /// </summary>
        internal static string Get(int offset)
        {
            int length = 0;
            // The prefix is one byte when the top bit is clear, for lengths 0 to 127. It is two
            // bytes when the top bits are 10, giving a 14-bit length, and four bytes when they are
            // 11, giving a 30-bit length. The length counts bytes, not characters. Example: the
            // bytes 0x81 0x02 give a length of 258.
            if ((_data[offset] & 128) == 0)
            {
                length = _data[offset];
                offset++;
            }
            else if ((_data[offset] & 64) == 0)
            {
                length = (_data[offset] & ~128) << 8;
                length |= _data[offset + 1];
                offset += 2;
            }
            else
            {
                length = (_data[offset] & ~192) << 24;
                length |= _data[offset + 1] << 16;
                length |= _data[offset + 2] << 8;
                length |= _data[offset + 3];
                offset += 4;
            }
            if (length < 1)
            {
                return string.Empty;
            }
            string value = Encoding.Unicode.GetString(_data, offset, length);
            return string.Intern(value);
        }
    }
}
