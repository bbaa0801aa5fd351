using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Web;

namespace SOLRALOR.Basics
{
    /// <summary>
    /// Class for utility conversion routines I cannot neatly lump somewhere else
    /// </summary>
    public static class ConvHelper
    {
        /// <summary>
        /// Turns a byte array into a character-for-byte-string --> no string termination, no Unicode backencoding
        /// </summary>
        /// <param name="ba"></param>
        /// <returns></returns>
        public static string ByteArrayToStringRaw(byte[] ba)
        {
            var sb = new StringBuilder(ba.Length);
            for (int i = 0; i < ba.Length; i++)
            {
                // Each byte becomes the char with the same code, 0 to 255, e.g. 0xE4 gives U+00E4.
                sb.Append((char)ba[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// compare two bytes arrays
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns>true if match</returns>
        public static bool CompareBytes(byte[] a, byte[] b)
        {
            if (a.Length == b.Length)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i] != b[i])
                    {
                        return false;
                    }
                }
                return true;
            }//else
            return false;
        }

        public static bool CompareBytes(byte[] a, int startA, byte[] b, int startB, out int firstUnequalA, out int countUnequal)
        {
            int i, j, k, indexB;
            // Compares only the overlap of both arrays from their start positions; if the overlap
            // matches the result is true even when lengths differ.
            int aMaxindex = startA + Math.Min(a.Length - startA, b.Length - startB);
            j = startB;
            for (i = startA; i < aMaxindex; i++)
            {
                if (a[i] == b[j])
                {
                    j++;
                }
                else
                {
                    firstUnequalA = i;
                    countUnequal = 1;
                    // Counts how many consecutive bytes differ after the first mismatch, stopping
                    // at the next equal pair.
                    indexB = j + 1;
                    for (k = i + 1; k < aMaxindex; k++)
                    {
                        if (a[k] == b[indexB++])
                        {
                            break;
                        }
                        else
                        {
                            countUnequal++;
                        }
                    }
                    return false;
                }
            }
            firstUnequalA = -1;
            countUnequal = 0;
            return true;
        }

        /// <summary>
        /// Get the low byte of em given ushort
        /// </summary>
        /// <param name="us">the ushort</param>
        /// <returns>Low 8 bits of the ushort</returns>
        public static byte LoByteOf(ushort us)
        {
            return (byte)(us & 0xFF);
        }

        /// <summary>
        /// Get the high byte of the given ushort
        /// </summary>
        /// <param name="us">the ushort</param>
        /// <returns>high 8 bits of the ushort</returns>
        public static byte HiByteOf(ushort us)
        {
            return (byte)(us >> 8);
        }

        /// <summary>
        /// Get the low 16 bits of ze given uint
        /// </summary>
        /// <param name="ui">the uint</param>
        /// <returns>low 16 bits of the uint</returns>
        public static ushort LoWordOf(uint ui)
        {
            return (ushort)(ui & 0xffff);
        }

        /// <summary>
        /// Get the high 16 bits of ze givn uint
        /// </summary>
        /// <param name="ui">the uint</param>
        /// <returns>high 16 bits of the uint</returns>
        public static ushort HiWordOf(uint ui)
        {
            return (ushort)(ui >> 16);
        }

        /// <summary>
        /// Quote a XPathParameter properly: finds a quotation character not in the quoted string
        /// </summary>
        /// <param name="paramStr">The string to quote</param>
        /// <returns>quoted string suitable as XPath parameter</returns>
        public static string QuotedXPathParam(string paramStr)
        {
            string result;
            string alreadyRead = string.Empty;
            if (paramStr == null)
                throw new ArgumentNullException("paramStr");
            int posDquot, posSquot;
            // When a string holds both kinds of quote, it is split into pieces, each quoted with a
            // character it does not contain, and joined with concat().
            bool concat = false;
            do
            {
                posDquot = paramStr.IndexOf('"');
                if (posDquot < 0)
                {
                    result = '"' + paramStr + '"';
                    posSquot = -1;
                }
                else
                {
                    posSquot = paramStr.IndexOf('\'');
                    if (posSquot >= 0)
                    {
                        // The piece runs up to the first quote of the other kind, so the quote
                        // character used does not occur in it.
                        if (posDquot < posSquot)
                        {
                            result = "'" + paramStr.Substring(0, posSquot) + "'";
                            paramStr = paramStr.Remove(0, posSquot);
                        }
                        else
                        {
                            result = '"' + paramStr.Substring(0, posDquot) + '"';
                            paramStr = paramStr.Remove(0, posDquot);
                        }
                    }
                    else
                        result = "'" + paramStr + "'";
                }
                if (string.IsNullOrEmpty(alreadyRead))
                {
                    if ((posDquot < 0) || (posSquot < 0))
                    {
                        alreadyRead = result;
                    }
                    else
                    {
                        alreadyRead = "concat(" + result;
                        concat = true;
                    }
                }
                else
                    alreadyRead = alreadyRead + "," + result;
            } while ((posDquot >= 0) && (posSquot >= 0));
            if (concat)
                alreadyRead += ")";
            return alreadyRead;
        }


        /// <summary>
        /// Swap bytes in an byte array
        /// </summary>
        /// <param name="data"></param>
        public static void SwapBytesLH(ref byte[] data)
        {
            int maxIndex = data.Length;
            // An odd trailing byte is left in place.
            if (maxIndex % 2 != 0)
                maxIndex--;
            byte Temp;
            for (int i = 0; i < maxIndex; i += 2)
            {
                Temp = data[i + 1];
                data[i + 1] = data[i];
                data[i] = Temp;
            }
        }

        /// <summary>
        /// Swap low and high Word of Long
        /// </summary>
        /// <param name="ul">the value to swap</param>
        /// <returns>swapped value</returns>
        public static uint SwapULong(uint ul)
        {
            ushort us1, us2;
            us1 = (ushort)(ul >> 16);
            us2 = (ushort)(ul & 0xffff);
            // Reverses all four bytes, e.g. 0x11223344 gives 0x44332211.
            return (((uint)SwapUShort(us2)) << 16) | SwapUShort(us1);
        }

        /// <summary>
        /// Swap low and high byte of UShort
        /// </summary>
        /// <param name="us">the value to swap</param>
        /// <returns>the swapped value</returns>
        public static ushort SwapUShort(ushort us)
        {
            return (ushort)((us >> 8) | (us << 8));
        }

        /// <summary>
        /// Return a string decoded from ISO bytes, read up to the terminating byte (if given) or the end of the buffer
        /// </summary>
        /// <param name="buff">Byte buffer</param>
        /// <param name="termByteCode">terminating byte to use, or null to read to the end of the buffer</param>
        /// <param name="startIndex">Index to read from</param>
        /// <param name="usedBytes">number of bytes consumed, including the terminating byte</param>
        /// <returns>the string without terminating characters</returns>
        public static string GetStringFromIsoBytes(byte[] buff, byte? termByteCode, int startIndex, out int usedBytes)
        {
            string result;
            int length;
            if (termByteCode != null)
            {
                length = Array.IndexOf<byte>(buff, (byte)termByteCode, startIndex);
            }
            else
            {
                length = -1;
            }
            // When the terminator sits at startIndex the result is empty and one byte counts as
            // used.
            if (length != startIndex)
            {
                if (length < 0)
                {
                    // No terminator found: the rest of the buffer is read and no extra byte is
                    // counted.
                    length = buff.Length - startIndex;
                    usedBytes = length;
                }
                else
                {
                    length -= startIndex;
                    usedBytes = length + 1;
                }
                result = ConvHelper.IsoEncoding.GetString(buff, startIndex, length);

            }
            else
            {
                result = System.String.Empty;
                usedBytes = 1;
            }
            return result;
        }

        public static string GetHexStringFrom(byte[] data, int startIndex, int length)
        {
            if ((data != null) && (length > 0))
            {
                var sb = new StringBuilder(BitConverter.ToString(data, startIndex, length));
                // BitConverter gives "0A-1B-2C"; every dash is removed, giving "0A1B2C".
                for (int i = sb.Length - 3; i >= 2; i -= 3)
                {
                    sb.Remove(i, 1);
                }
                return sb.ToString();
            }
            return String.Empty;

        }

        public static byte[] GetFromHexString(string hexStr)
        {
            if (hexStr == null)
                throw new ArgumentNullException("hexStr");
            if (hexStr.Length % 2 != 0)
                throw new ArgumentException("Length of hexStr must be even");
            byte[] result;
            result = new byte[hexStr.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                if (!Byte.TryParse(hexStr.Substring(i * 2, 2),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out result[i]))
                    throw new ArgumentException("Invalid content in hexStr");
            }
            return result;
        }

        public static byte[] GetFromHexString(string hexStr, char separator)
        {
            if (hexStr == null)
                throw new ArgumentNullException("hexStr");
            // A separator that is a hex digit would split the digits themselves, so it is refused.
            if (Char.IsNumber(separator) || (0 <= Array.IndexOf<char>(new char[] {'A', 'B', 'C', 'D', 'E', 'F'},
                    Char.ToUpper(separator))))
                throw new ArgumentException("separator cannot be a hex digit");
            // Empty pieces, e.g. from "0A--1B", fail to parse and throw.
            string[] parts = hexStr.Split(separator);
            byte[] result;
            result = new byte[parts.Length];
            for (int i = 0; i < result.Length; i++)
            {
                if (!Byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out result[i]))
                    throw new ArgumentException("Invalid content in hexStr");
            }
            return result;
        }

        /// <summary>
        /// concert a byte array to a string without separator characters, IN UPPERCASE HEXADECIMAL 
        /// </summary>
        /// <param name="data">The byte data to turn into a string</param>
        /// <returns>a hexadecimal string representation of the data</returns>
        public static String GetHexStringFrom(Byte[] data)
        {
            if (data == null)
                return string.Empty;
            else
                return GetHexStringFrom(data, 0, data.Length);
        }

        /// <summary>
        /// Reads a 10-byte little-endian 80-bit extended value: 64-bit mantissa with an explicit
        /// integer bit, 15-bit exponent biased by 16383, and the sign.
        /// </summary>
        public static double LongDoubleBytesToDouble(byte[] buff, int startIndex)
        {
            if (buff == null)
                throw new ArgumentNullException("buff");
            if (startIndex < 0)
                throw new ArgumentException("startIndex");
            if (buff.Length < startIndex + 10)
                throw new ArgumentException("Insufficient buffer length.");
            byte sign;
            sign = (byte)(buff[startIndex + 9] & 0x80);
            short exp;
            exp = (short)(((buff[startIndex + 9] & 0x7f) << 8) | buff[startIndex + 8]);
            byte integerBit;
            integerBit = (byte)(buff[startIndex + 7] & 0x80);
            long mant;
            mant = (buff[startIndex + 7] & 0x7f);

            for (sbyte i = 6; i >= 0; i--)
            {
                mant <<= 8;
                mant |= buff[startIndex + i];
            }

            if (exp == 0)
                return 0.0;
            // Unnormalised values with a clear integer bit are not supported.
            if (integerBit == 0)
                throw new NotSupportedException();
            if (exp == 0x7fff)
            {
                if (mant != 0)
                    return Double.NaN;
                else
                {
                    if (sign == 0)
                        return Double.PositiveInfinity;
                    else
                        return Double.NegativeInfinity;
                }
            }

            // Drops the low 11 of the 63 fraction bits to keep the 52 a double holds; the extra
            // bits are cut off, not rounded.
            mant >>= 11;
            // Rebiasing from 16383 to 1023 is a difference of 15360 (0x3C00).
            exp -= 0x3c00;

            if (exp >= 0x7ff)
                throw new System.OverflowException();
            if (exp < -51)
                return 0.0;
            // Too small for a normal double: the hidden bit is added back and the mantissa shifted
            // to form a denormal.
            if (exp <= 0)
            {
                mant |= 0x10000000000000;
                mant >>= 1 - exp;
                exp = 0;

            }

            byte[] mantBa = BitConverter.GetBytes(mant);
            // Sign and exponent go in the top 12 bits over the 52-bit mantissa.
            mantBa[7] = (byte)(sign | (exp >> 4));
            mantBa[6] = (byte)(((exp & 0xf) << 4) | mantBa[6]);
            return BitConverter.ToDouble(mantBa, 0);
        }


        public static byte[] DoubleToLongDoubleBytes(double value)
        {
            byte[] valueBytes = BitConverter.GetBytes(value);
            byte sign;
            sign = (byte)(valueBytes[7] & 0x80);
            short exp;
            exp = (short)(((valueBytes[7] & 0x7f) << 4) | ((valueBytes[6] & 0xf0) >> 4));
            byte integerBit;
            integerBit = 0x80;
            long nMant;
            nMant = (valueBytes[6] & 0xf);

            for (sbyte i = 5; i >= 0; i--)
            {
                nMant <<= 8;
                nMant |= valueBytes[i];
            }

            // Widens the 52 fraction bits to 63 by shifting left by 11; the integer bit is added
            // later.
            nMant <<= 11;
            if (exp == 0x7ff)
                exp = 0x7fff;
            else if ((exp == 0) && (nMant == 0))
            {
                integerBit = 0; // Zero
            }
            else
            {
                if (exp == 0)
                {
                    // Denormal doubles are normalised by shifting until the leading one reaches
                    // the top bit, lowering the exponent each step.
                    nMant <<= 1;
                    while (nMant > 0)
                    {
                        exp--;
                        nMant <<= 1;
                    }
                    nMant &= 0x7fffffffffffffff;
                }
                // Rebias from 1023 to 16383, the reverse of the step in LongDoubleBytesToDouble.
                exp += 0x3c00;
            }
            var b = new byte[10];
            BitConverter.GetBytes(nMant).CopyTo(b, 0);
            b[9] = (byte)(sign | (exp >> 8));
            b[8] = (byte)(exp & 0xff);
            b[7] = (byte)(integerBit | b[7]);
            return b;
        }

        /// <summary>
        /// Encoding for the ISO-8859-15 "latin9"
        /// </summary>
        public static Encoding IsoEncoding = CodePagesEncodingProvider.Instance.GetEncoding("iso-8859-15");

    }
}
