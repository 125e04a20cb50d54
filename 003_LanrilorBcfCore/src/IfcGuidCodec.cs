/*
 * Converts a GUID into the 22-character compressed form used by IFC, writing it as base-64 digits
 * from a fixed 64-character alphabet. It also normalizes input that is either already compressed
 * or a parseable GUID. Encoding is plain division by 64, most significant digit first.
 */
using System;
using System.Text;

namespace Lanrilor.Bcf.Core
{
    public static class IfcGuidCodec
    {
        private const string Alphabet =
            "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static string Compress(Guid value)
        {
            // Bytes are taken in the order of the hex text, so byte 0 is the first two hex digits
            // as printed, not the first byte of ToByteArray.
            string hex = value.ToString("N");
            byte[] bytes = new byte[16];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            var result = new StringBuilder(22);
            // Le premier octet occupe 2 caractères, chaque bloc de 3 octets suivant en occupe 4.
            AppendBase64(result, bytes[0], 2);
            // Offsets 1, 4, 7, 10 and 13 read five 24-bit blocks ending at byte 15.
            for (int offset = 1; offset < bytes.Length; offset += 3)
            {
                uint block = ((uint)bytes[offset] << 16)
                    | ((uint)bytes[offset + 1] << 8)
                    | bytes[offset + 2];
                AppendBase64(result, block, 4);
            }
            return result.ToString();
        }

        public static bool TryNormalize(string value, out string compressed)
        {
            compressed = string.Empty;
            string raw = (value ?? string.Empty).Trim();
            // A 22-character input is accepted unchanged if every character is in the alphabet.
            // Any other input must be in a format Guid.TryParse accepts; blank input returns false
            // and leaves compressed empty.
            if (raw.Length == 22)
            {
                for (int i = 0; i < raw.Length; i++)
                {
                    if (Alphabet.IndexOf(raw[i]) < 0)
                    {
                        return false;
                    }
                }
                compressed = raw;
                return true;
            }
            Guid guid;
            if (!Guid.TryParse(raw, out guid))
            {
                return false;
            }
            compressed = Compress(guid);
            return true;
        }

        private static void AppendBase64(StringBuilder target, uint value, int length)
        {
            // Digits are filled from the right. For example, 255 with length 2 gives 255 % 64 = 63
            // ('$'), then 3 ('3'), producing "3$".
            char[] output = new char[length];
            for (int i = length - 1; i >= 0; i--)
            {
                output[i] = Alphabet[(int)(value % 64)];
                value /= 64;
            }
            target.Append(output);
        }
    }
}
