using log4net;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ixveren.Common
{
    public static class ByteUtil
    {
        public static int HexToInt(string pHexString)
        {
            return int.Parse(pHexString, NumberStyles.AllowHexSpecifier);
        }

        /// <summary>
        /// This method keeps the signedness of the provided byte array, so negative numbers are allowed
        /// when converting both big-endian and little-endian representations
        /// </summary>
        public static int ByteArrayToInt(byte[] data, Endian endian = Endian.Big)
        {
            // If the requested order differs from the host, the bytes are reversed and the call
            // repeats in host order, so BitConverter reads them directly.
            if (BitConverter.IsLittleEndian != (endian == Endian.Little))
            {
                return ByteArrayToInt(Reverse(data), (BitConverter.IsLittleEndian) ? Endian.Little : Endian.Big);
            }
            // Only 2 and 4 byte arrays are accepted; a 2-byte value is sign-extended, so FF FE
            // big-endian gives -2.
            switch (data.Length)
            {
                case 2:
                    return BitConverter.ToInt16(data, 0);
                case 4:
                    return BitConverter.ToInt32(data, 0);
                default:
                    throw new ArgumentException(String.Format("ByteArrayToInt: unexpected array length {0}", data.Length));
            }
        }
        /// <summary>
        /// This method keeps the signedness of the provided byte array, so negative numbers are allowed
        /// when converting both big-endian and little-endian representations
        /// </summary>
        public static uint ByteArrayToUInt(byte[] data, Endian endian = Endian.Big)
        {
            // Same order swap as ByteArrayToInt; a 2-byte value is zero-extended, so FF FE gives
            // 65534.
            if (BitConverter.IsLittleEndian != (endian == Endian.Little))
            {
                return ByteArrayToUInt(Reverse(data), (BitConverter.IsLittleEndian) ? Endian.Little : Endian.Big);
            }
            switch (data.Length)
            {
                case 2:
                    return BitConverter.ToUInt16(data, 0);
                case 4:
                    return BitConverter.ToUInt32(data, 0);
                default:
                    throw new ArgumentException(String.Format("ByteArrayToUInt: unexpected array length {0}", data.Length));
            }
        }

        /// <summary>
        /// This method preserves the signedness of the provided integer, so negative numbers are allowed
        /// when converting both big-endian and little-endian representations
        /// </summary>
        public static byte[] IntToByteArray(int val, int length, Endian endian = Endian.Big)
        {
            // The bytes come out in host order and are then reversed in place when the other order
            // was asked for.
            if (BitConverter.IsLittleEndian != (endian == Endian.Little))
            {
                byte[] ret = IntToByteArray(val, length, (BitConverter.IsLittleEndian) ? Endian.Little : Endian.Big);
                Array.Reverse(ret);
                return ret;
            }
            switch (length)
            {
                case 2:
                    // Only the low 16 bits are kept, so values outside the short range wrap
                    // silently.
                    return BitConverter.GetBytes((short)val);
                case 4:
                    return BitConverter.GetBytes(val);
                default:
                    throw new ArgumentException(String.Format("IntToByteArray: unexpected array length {0}", length));
            }
        }
        /// <summary>
        /// This method preserves the signedness of the provided integer, so negative numbers are allowed
        /// when converting both big-endian and little-endian representations
        /// </summary>
        public static byte[] UIntToByteArray(uint val, int length, Endian endian = Endian.Big)
        {
            if (BitConverter.IsLittleEndian != (endian == Endian.Little))
            {
                byte[] ret = UIntToByteArray(val, length, (BitConverter.IsLittleEndian) ? Endian.Little : Endian.Big);
                Array.Reverse(ret);
                return ret;
            }
            switch (length)
            {
                case 2:
                    return BitConverter.GetBytes((ushort)val);
                case 4:
                    return BitConverter.GetBytes(val);
                default:
                    throw new ArgumentException(String.Format("UIntToByteArray: unexpected array length {0}", length));
            }
        }
        /// <summary>
        /// Returns a reversed copy; the input array stays as it was.
        /// </summary>
        public static byte[] Reverse(byte[] data)
        {
            byte[] r = new byte[data.Length];
            Array.Copy(data, r, data.Length);
            Array.Reverse(r);
            return r;
        }


        /// <summary>
        /// Converts a byte array to a string of hex characters.
        /// </summary>
        /// <param name="bytes">byte array to convert to hex</param>
        /// <returns></returns>
        public static string ByteArrayToHex(this byte[] bytes)
        {
            // A null input gives null, not an empty string.
            string ret = null;
            if (bytes != null)
            {
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes)
                {
                    sb.AppendFormat("{0:X2}", b);
                }
                ret = sb.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Converts a string of hex characters to a byte array.
        /// </summary>
        /// <param name="hex">hex characters to convert to a byte array.</param>
        /// <returns></returns>
        public static byte[] HexToByteArray(String hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return new byte[] { };
            }
            // An odd-length string gets a leading zero, so "ABC" is read as "0ABC" giving 0x0A,
            // 0xBC.
            if (hex.Length % 2 == 1)
            {
                return HexToByteArray("0" + hex);
            }
            // Takes every even start index and parses two hex characters from it; a non-hex
            // character throws FormatException.
            return Enumerable.Range(0, hex.Length - 1).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray<byte>();
        }

        public static bool TestBit(int n, byte[] bytes)
        {
            // Bit 0 is the lowest bit of the last byte, so the array is read as a big-endian
            // number; e.g. n = 9 on a 2-byte array tests bit 1 of bytes[0].
            int byteIndex = (bytes.Length - n / 8) - 1;
            // Out-of-range bit numbers return false instead of throwing.
            if (byteIndex < 0 || byteIndex >= bytes.Length)
            {
                return false;
            }
            return TestBit(n % 8, bytes[byteIndex]);
        }
        public static bool TestBit(int n, byte value)
        {
            if (n < 0 || n > 7)
            {
                return false;
            }
            byte bit = (byte)(1 << n);
            return (bit == (value & bit));
        }

        #region General Utilities
        /// <summary>
        /// Adds all of the b elements in the provided range, and truncates the results if inSize > outSize
        /// </summary>
        /// <param name="bytes">data bytes to sum</param>
        /// <param name="inSize">Size of the numbers to sum (over multiple array elements)</param>
        /// <param name="outSize">Size of the resulting number (used for output)</param>
        /// <param name="maxValueIfAllFF">True to return the value of the max OutSize bytes in one byte array element contains all 0xFF</param>
        /// <param name="byteOffset">Offset into the data to start</param>
        /// <param name="byteLength">Length of the data to add</param>
        /// <returns></returns>
        public static byte[] Sum(byte[] bytes, int inSize, int outSize, bool maxValueIfAllFF = true, int? byteOffset = null, int? byteLength = null)
        {
            ulong result = 0;
            byte[] retbuf = new byte[outSize];
            byteOffset = byteOffset ?? 0;
            byteLength = byteLength ?? (bytes.Length - byteOffset);
            // A range that is all 0xFF gives all-0xFF output bytes, not a sum; an empty range also
            // meets this test.
            if (maxValueIfAllFF && Enumerable.Range(byteOffset.Value, byteLength.Value).All(b => bytes[b] == 0xFF))
            {
                result = UInt64.MaxValue;
            }
            else
            {
                // Each word is inSize bytes read big-endian; a partial word at the end of the
                // range is left out.
                for (int i = byteOffset.Value; (i + inSize) <= bytes.Length && (i + inSize) <= (byteOffset + byteLength); i += inSize)
                {
                    ulong val = 0;
                    for (int j = 0; j < inSize; j++)
                    {
                        val = (val << 8) + bytes[i + j];
                    }
                    result += val;
                }
            }
            // Output is big-endian and keeps only the low outSize bytes, so carries beyond that
            // width are dropped.
            for (int j = 0; j < outSize; j++)
            {
                retbuf[outSize - j - 1] = (byte)result;
                result >>= 8;
            }
            return retbuf;
        }

        /// <summary>
        /// This method takes a collection of values and creates a byte array from them. Any object can
        /// be provided to the function. Byte arrays can be included within the other arguments like 
        /// any other values, and their contents will be copied into the return array in place of the array itself.
        /// Other object types will be cast to bytes if possible.
        /// 
        /// Example:
        ///     byte[] output = ByteUtil.MakeByteArray(new byte[] { 0x07, 0x09, }, new byte[] { 0x11, 0x21 })                    
        ///         -> output = { 0x07, 0x09, 0x11, 0x21 }
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static byte[] MakeByteArray(params object[] values)
        {
            //How many bytes are we holding?
            int size = values.Count(v => v != null);
            // size begins at one slot per non-null argument and each byte array adds its length
            // minus one, so an empty array takes one slot fewer.
            int index = 0;
            for (int i = 0; i < values.Length; i++)
            {
                // Null arguments take no slot in either pass.
                if (values[i] != null)
                {
                    if (values[i] is byte[])
                    {
                        size += ((byte[])values[i]).Length - 1;
                    }
                }
            }
            byte[] retBuf = new byte[size];
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != null)
                {
                    if (values[i] is byte[])
                    {
                        byte[] val = (byte[])values[i];
                        if (val.Length > 0)
                        {
                            Array.Copy(val, 0, retBuf, index, val.Length);
                            index += val.Length;
                        }
                    }
                    else
                    {
                        // Values that are not bytes go through Convert.ToInt32 and then a cast, so
                        // only the low 8 bits are kept; e.g. 0x1FF becomes 0xFF.
                        retBuf[index++] = (values[i] as byte?) ?? (byte)Convert.ToInt32(values[i]);
                    }
                }
            }
            return retBuf;
        }

        /// <summary>
        /// Slices a range of bytes from a byte array, not including byteOffset + byteLength
        /// If byteOffset and byteLength are null, slices the entire buffer from index 0
        /// </summary>
        /// <param name="src">byte array to slice</param>
        /// <param name="byteOffset">index of the source byte array element to start the slice</param>
        /// <param name="byteLength">length of the slice (bytes)</param>
        /// <returns></returns>
        public static byte[] ByteArraySlice(this byte[] src, int? byteOffset = null, int? byteLength = null)
        {
            byte[] retval = null;
            if (src != null)
            {
                byteOffset = byteOffset ?? 0;
                byteLength = byteLength ?? (src.Length - byteOffset);
                // A request covering the whole array returns the same array, not a copy, so writes
                // to the result change the source.
                if (byteOffset == 0 && src.Length == byteLength)
                {
                    retval = src;
                }
                else
                {
                    // Any other range is copied; a range past the end throws from Array.Copy.
                    retval = new byte[byteLength.Value];
                    Array.Copy(src, byteOffset.Value, retval, 0, byteLength.Value);
                }
            }
            return retval;
        }

        #endregion

        #region Bit Utilities

        public static byte ReverseBits8(byte b)
        {
            return (byte)(((b * 0x0802u & 0x22110u) | (b * 0x8020u & 0x88440u)) * 0x10101u >> 16);
        }

        public static uint ReverseBits32(uint v)
        {
            // swap odd and even bits
            v = ((v >> 1) & 0x55555555) | ((v & 0x55555555) << 1);
            // swap consecutive pairs
            v = ((v >> 2) & 0x33333333) | ((v & 0x33333333) << 2);
            // swap nibbles ... 
            v = ((v >> 4) & 0x0F0F0F0F) | ((v & 0x0F0F0F0F) << 4);

            // swap bytes
            v = ((v >> 8) & 0x00FF00FF) | ((v & 0x00FF00FF) << 8);
            // swap 2-byte long pairs
            v = (v >> 16) | (v << 16);
            return v;
        }
        #endregion

        #region General Enums
        public enum Endian
        {
            Little = 0,
            Big = 1
        }
        #endregion
    }
}
