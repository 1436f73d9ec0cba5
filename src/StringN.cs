using System.Collections.Generic;
using System.Text;

namespace PF520USBApp
{
    /// <summary>
    /// The drive's text format: a 2-byte header, the bytes per character and the number of
    /// characters, whose product is the length of the body that follows.
    /// </summary>
    static class StringN
    {
        private const int HeaderLength = 2;

        /// <summary>
        /// Reads the text that starts at index; fails when the header or the body runs past the
        /// data.
        /// </summary>
        public static bool TryParse(byte[] data, int index, out string text)
        {
            text = string.Empty;
            if (index + HeaderLength > data.Length)
            {
                return false;
            }

            int width = data[index];
            int length = data[index + 1];
            if (index + HeaderLength + (width * length) > data.Length)
            {
                return false;
            }

            // Each character is a little-endian value of width bytes.
            StringBuilder builder = new StringBuilder(length);
            for (int character = 0; character < length; character++)
            {
                int value = 0;
                for (int b = width - 1; b >= 0; b--)
                {
                    value = (value << 8) | data[index + HeaderLength + (character * width) + b];
                }

                builder.Append((char)value);
            }

            text = builder.ToString();
            return true;
        }

        /// <summary>
        /// Gets the text in the drive's format, one byte a character.
        /// </summary>
        public static byte[] GetBytes(string text)
        {
            List<byte> data = new List<byte>();
            data.Add(1);
            data.Add((byte)text.Length);
            data.AddRange(Encoding.ASCII.GetBytes(text));
            return data.ToArray();
        }
    }
}
