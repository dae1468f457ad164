/*
 * Pins the byte rules in Ixveren.Common with small worked inputs: message building, checksum, byte
 * order, register arrays, I2C addresses and CRC.
 */
using System.Text;
using Ixveren.Common;
using Xunit;

namespace Ixveren.Tests
{
    /// <summary>
    /// The byte rules the boards and modules build their messages with.
    /// </summary>
    public class ByteRulesTests
    {
        /// <summary>
        /// An enum with a byte base, so MakeByteArray is shown taking its value 0x15 as one byte.
        /// </summary>
        private enum Command : byte { POWER_WRITE = 0x15 }

        [Fact]
        public void MakeByteArrayFlattensArraysAndKeepsTheLowByteOfNumbers()
        {
            // 0x1C4 keeps only its low byte 0xC4, arrays are spliced in as they are, and the empty
            // array adds nothing; ByteArraySlice(1, 2) then takes two bytes from index 1.
            var bytes = ByteUtil.MakeByteArray(Command.POWER_WRITE, 0x1C4, new byte[] { 0xA0, 0x44 }, new byte[] { });
            Assert.Equal(new byte[] { 0x15, 0xC4, 0xA0, 0x44 }, bytes);
            Assert.Equal("15C4A044", bytes.ByteArrayToHex());
            Assert.Equal(new byte[] { 0xC4, 0xA0 }, bytes.ByteArraySlice(1, 2));
            // A null argument adds no byte.
            Assert.Equal(new byte[] { 0x15, 0xC4 }, ByteUtil.MakeByteArray(Command.POWER_WRITE, null, 0x1C4));
        }

        [Fact]
        public void SumChecksumKeepsTheLowByteAndAllFFGivesFF()
        {
            // 0xEF + 0x10 + 0x05 = 0x104, whose low byte is 0x04; two 0xFF bytes sum to 0x1FE,
            // whose low byte would be 0xFE, yet the expected result is 0xFF.
            Assert.Equal(new byte[] { 0x04 }, ByteUtil.Sum(new byte[] { 0xEF, 0x10, 0x05 }, 1, 1));
            Assert.Equal(new byte[] { 0xFF }, ByteUtil.Sum(new byte[] { 0xFF, 0xFF }, 1, 1));
        }

        [Fact]
        public void ChannelNumbersAndBitsAreBigEndian()
        {
            // 300 = 0x012C, most significant byte first in two bytes; TestBit counts from bit 0,
            // so 0x10 has bit 4 set and bit 3 clear.
            Assert.Equal(new byte[] { 0x01, 0x2C }, ByteUtil.UIntToByteArray(300, 2, ByteUtil.Endian.Big));
            Assert.Equal(300u, ByteUtil.ByteArrayToUInt(new byte[] { 0x01, 0x2C }, ByteUtil.Endian.Big));
            Assert.True(ByteUtil.TestBit(4, (byte)0x10));
            Assert.False(ByteUtil.TestBit(3, (byte)0x10));
        }

        [Fact]
        public void RegArrayCountsPartialRegistersAndSlicesWholeOnes()
        {
            // Five bytes in 2-byte registers make three registers, the last one partial; the full
            // ToByteArray pads that one to six bytes with a zero.
            var regs = new RegArray(2, new byte[] { 1, 2, 3, 4, 5 });
            Assert.Equal(3, regs.RegisterCount);
            Assert.Equal(new byte[] { 3, 4 }, regs.ToByteArray(2, 1, 1));
            Assert.Equal(new byte[] { 0x01 }, new RegArray(1, (byte)0x01).ToByteArray());
            // ERROR has no registers and no bytes yet equals itself; equality compares width and
            // content, so the same leading bytes with another width or length differ.
            Assert.Equal(0, RegArray.ERROR.RegisterCount);
            Assert.Null(RegArray.ERROR.ToByteArray());
            Assert.Equal(new RegArray(1, new byte[] { 7, 8 }), new RegArray(1, new byte[] { 7, 8 }));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0 }, regs.ToByteArray());
            Assert.Equal(regs, new RegArray(2, new byte[] { 1, 2, 3, 4, 5 }));
            Assert.True(RegArray.ERROR.Equals(RegArray.ERROR));
            Assert.False(new RegArray(1, new byte[] { 7, 8 }).Equals(new RegArray(2, new byte[] { 7, 8, 9 })));
        }

        [Fact]
        public void I2CAddressesGiveBackTheAddressTheyWereMadeFrom()
        {
            Assert.Equal(0x50, I2CAddr.I2C_7bit(0x50).ProperAddress);
            // A 10-bit address gives back 0x3FF, and as bytes 03 FF with the high byte first.
            var tenBit = I2CAddr.I2C_10bit(0x3FF);
            Assert.Equal(0x3FF, tenBit.ProperAddress);
            Assert.Equal(new byte[] { 0x03, 0xFF }, tenBit.ProperAddressBytes);
        }

        [Fact]
        public void Crc16CcittMatchesTheStandardCheckValue()
        {
            // "123456789" is the usual CRC check input; the 16-bit result 0x29B1 comes high byte
            // first.
            var crc = new CRC16CCITT_FFFF().ComputeChecksumBytes(Encoding.ASCII.GetBytes("123456789"));
            Assert.Equal(new byte[] { 0x29, 0xB1 }, crc);
        }
    }
}
