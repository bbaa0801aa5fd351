/*
 * Pins ConvHelper's conversions with xUnit facts: hex strings and raw bytes, byte comparison with
 * a mismatch report, splitting and swapping bytes and words, XPath literal quoting, ISO text read
 * up to a terminator, and round trips of doubles through 10-byte extended-precision values. Each
 * fact pairs inputs with the exact result or exception type expected, so a change to any edge case
 * of a conversion shows up here.
 */
using System;
using SOLRALOR.Basics;
using Xunit;

namespace SOLRALOR.Basics.Tests
{
    public class ConvHelperTests
    {
        [Fact]
        public void HexAndRawStringsFromBytes()
        {
            var data = new byte[] { 0x0A, 0x1B, 0x2C };
            Assert.Equal("0A1B2C", ConvHelper.GetHexStringFrom(data));
            // Offset 1 and count 2 give only 0x1B and 0x2C; output is uppercase, while parsing on
            // the next lines accepts either case.
            Assert.Equal("1B2C", ConvHelper.GetHexStringFrom(data, 1, 2));
            Assert.Equal(data, ConvHelper.GetFromHexString("0a1B2c"));
            // With a separator a group may be a single digit, so "A" becomes 0x0A.
            Assert.Equal(data, ConvHelper.GetFromHexString("A-1B-2C", '-'));
            // Each byte becomes the char with the same code, so 0xE4 yields U+00E4 rather than
            // being decoded by an encoding.
            Assert.Equal("A\u00E4", ConvHelper.ByteArrayToStringRaw(new byte[] { 0x41, 0xE4 }));
        }

        [Fact]
        public void HexStringsThatAreRefused()
        {
            // An odd number of digits cannot form whole bytes.
            Assert.Throws<ArgumentException>(() => ConvHelper.GetFromHexString("0A1"));
            Assert.Throws<ArgumentException>(() => ConvHelper.GetFromHexString("0G"));
            Assert.Throws<ArgumentException>(() => ConvHelper.GetFromHexString("0A--1B", '-'));
            // A separator that is itself a hex digit ('b' here, '7' next) is refused even though
            // the groups would parse.
            Assert.Throws<ArgumentException>(() => ConvHelper.GetFromHexString("0Ab1B", 'b'));
            Assert.Throws<ArgumentException>(() => ConvHelper.GetFromHexString("0A714", '7'));
            Assert.Throws<ArgumentNullException>(() => ConvHelper.GetFromHexString(null));
            Assert.Throws<ArgumentNullException>(() => ConvHelper.GetFromHexString(null, '-'));
        }

        [Fact]
        public void CompareBytesComparesTheOverlapAndCountsUnequalBytes()
        {
            Assert.True(ConvHelper.CompareBytes(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            // Different lengths count as unequal even when the shorter array is a prefix of the
            // longer.
            Assert.False(ConvHelper.CompareBytes(new byte[] { 1, 2 }, new byte[] { 1, 2, 3 }));
            Assert.False(ConvHelper.CompareBytes(new byte[] { 1, 2 }, new byte[] { 1, 3 }));

            int first, count;
            // Offset 1 of the first array against offset 0 of the second compares {2,3} with
            // {2,3}; a match reports first as -1 and count as 0.
            Assert.True(ConvHelper.CompareBytes(new byte[] { 9, 2, 3, 4 }, 1, new byte[] { 2, 3 }, 0, out first, out count));
            Assert.Equal(-1, first);
            Assert.Equal(0, count);

            // Both sides give six bytes from their offsets; first is 1, where 2 meets 9.
            Assert.False(ConvHelper.CompareBytes(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, new byte[] { 0, 1, 9, 9, 4, 9, 6 }, 1, out first, out count));
            Assert.Equal(1, first);
            Assert.Equal(2, count);
        }

        [Fact]
        public void SplittingAndSwappingBytesAndWords()
        {
            Assert.Equal(0x34, ConvHelper.LoByteOf(0x1234));
            Assert.Equal(0x12, ConvHelper.HiByteOf(0x1234));
            Assert.Equal(0x5678, ConvHelper.LoWordOf(0x12345678));
            Assert.Equal(0x1234, ConvHelper.HiWordOf(0x12345678));
            Assert.Equal(0x3412, ConvHelper.SwapUShort(0x1234));
            Assert.Equal(0x44332211u, ConvHelper.SwapULong(0x11223344));
            var data = new byte[] { 1, 2, 3, 4, 5 };
            // Swaps each pair of neighbouring bytes in place; the odd last byte, 5, stays where it
            // is.
            ConvHelper.SwapBytesLH(ref data);
            Assert.Equal(new byte[] { 2, 1, 4, 3, 5 }, data);
        }

        [Fact]
        public void QuotedXPathParam()
        {
            Assert.Equal("\"abc\"", ConvHelper.QuotedXPathParam("abc"));
            // A value holding a double quote is wrapped in single quotes instead.
            Assert.Equal("'a\"b'", ConvHelper.QuotedXPathParam("a\"b"));
            Assert.Equal("\"a'b\"", ConvHelper.QuotedXPathParam("a'b"));
            // With both quote kinds present, the value is cut into pieces each wrapped in a quote
            // it does not contain and joined with concat: "a'b", '"c', "'d".
            Assert.Equal("concat(\"a'b\",'\"c',\"'d\")", ConvHelper.QuotedXPathParam("a'b\"c'd"));
            Assert.Throws<ArgumentNullException>(() => ConvHelper.QuotedXPathParam(null));
        }

        [Fact]
        public void IsoTextFromBytes()
        {
            int used;
            // Terminator 0 stops reading at 0x00, and used (3) counts the terminator; 0xA4
            // decoding to the euro sign is Latin-9 (ISO-8859-15) behaviour.
            Assert.Equal("A\u20AC", ConvHelper.GetStringFromIsoBytes(new byte[] { 0x41, 0xA4, 0x00, 0x42 }, 0, 0, out used));
            Assert.Equal(3, used);
            // A null terminator reads to the end, keeping 0x00 as a char, so all 4 bytes are used.
            Assert.Equal("A\u20AC\0B", ConvHelper.GetStringFromIsoBytes(new byte[] { 0x41, 0xA4, 0x00, 0x42 }, null, 0, out used));
            Assert.Equal(4, used);
            Assert.Equal("\u20AC", ConvHelper.IsoEncoding.GetString(new byte[] { 0xA4 }));
        }

        [Fact]
        public void IsoTextTerminatorAtStartOrMissing()
        {
            int used;
            // Starting at index 1 lands on the terminator: the string is empty and used is 1, the
            // terminator alone.
            Assert.Equal(string.Empty, ConvHelper.GetStringFromIsoBytes(new byte[] { 0x41, 0x00, 0x42 }, 0, 1, out used));
            Assert.Equal(1, used);
            // Starting past the terminator no terminator is met, so used counts only the one
            // decoded byte.
            Assert.Equal("B", ConvHelper.GetStringFromIsoBytes(new byte[] { 0x41, 0x00, 0x42 }, 0, 2, out used));
            Assert.Equal(1, used);
            // "B" and "C" plus the terminator give used 3.
            Assert.Equal("BC", ConvHelper.GetStringFromIsoBytes(new byte[] { 0x41, 0x42, 0x43, 0x00 }, 0, 1, out used));
            Assert.Equal(3, used);
        }

        [Fact]
        public void LongDoubleRoundTrips()
        {
            // Little-endian extended value: 8 significand bytes with the explicit integer bit set
            // (0x8000000000000000), then sign and 15-bit exponent 0x3FFF, the bias, so 1.0 is 2^0.
            Assert.Equal("0000000000000080FF3F", ConvHelper.GetHexStringFrom(ConvHelper.DoubleToLongDoubleBytes(1.0)));
            Assert.Equal(new byte[10], ConvHelper.DoubleToLongDoubleBytes(0.0));
            // Infinity keeps that significand with the largest exponent, 0x7FFF.
            Assert.Equal("0000000000000080FF7F", ConvHelper.GetHexStringFrom(ConvHelper.DoubleToLongDoubleBytes(double.PositiveInfinity)));
            Assert.Equal(0.0, ConvHelper.LongDoubleBytesToDouble(new byte[10], 0));
            // Includes double subnormals (2^-1023, 2^-1024, 3·2^-1070, Epsilon), which are normal
            // in the wider format and still have to come back exactly.
            foreach (double value in new[] { 1.0, -2.5, 1e300, -1e-300, double.MaxValue, double.PositiveInfinity, double.NegativeInfinity,
                Math.Pow(2, -1022), Math.Pow(2, -1023), Math.Pow(2, -1024), 3 * Math.Pow(2, -1070), double.Epsilon })
            {
                Assert.Equal(value, ConvHelper.LongDoubleBytesToDouble(ConvHelper.DoubleToLongDoubleBytes(value), 0));
            }
            var buff = new byte[12];
            // Written at offset 2 of a 12-byte buffer so reading must honour the offset; IsNaN is
            // used because NaN never equals itself.
            ConvHelper.DoubleToLongDoubleBytes(double.NaN).CopyTo(buff, 2);
            Assert.True(double.IsNaN(ConvHelper.LongDoubleBytesToDouble(buff, 2)));
        }

        [Fact]
        public void LongDoubleBytesThatAreRefused()
        {
            Assert.Throws<ArgumentNullException>(() => ConvHelper.LongDoubleBytesToDouble(null, 0));
            Assert.Throws<ArgumentException>(() => ConvHelper.LongDoubleBytesToDouble(new byte[10], -1));
            // Offset 1 leaves only 9 of the 10 bytes needed.
            Assert.Throws<ArgumentException>(() => ConvHelper.LongDoubleBytesToDouble(new byte[10], 1));
            // Integer bit clear with a non-zero exponent.
            Assert.Throws<NotSupportedException>(() => ConvHelper.LongDoubleBytesToDouble(ConvHelper.GetFromHexString("0000000000000000FF3F"), 0));
            // 2^1024 does not fit a double.
            Assert.Throws<OverflowException>(() => ConvHelper.LongDoubleBytesToDouble(ConvHelper.GetFromHexString("0000000000000080FF43"), 0));
            // Exponent 0x3B00 is 1279 below the bias, so 2^-1279, far under the smallest double
            // subnormal 2^-1074; it reads as 0.0 instead of throwing.
            Assert.Equal(0.0, ConvHelper.LongDoubleBytesToDouble(ConvHelper.GetFromHexString("0000000000000080003B"), 0));
        }
    }
}
