/*
 * Holds an I2C address in one int whose layout depends on the factory used: 7-bit addresses are
 * stored shifted left one bit, 8-bit ones as given, and 10-bit ones in a pattern tagged with
 * 0xF000. Is10Bit tells the layouts apart, and ProperAddress and the byte properties unpack the
 * stored value.
 */
using System;

namespace Ixveren.Common
{
    public class I2CAddr
    {
        protected int addr;

        public byte[] AddressBytes
        {
            get
            {
                // Built on first read and reused afterwards; a 10-bit address gives two bytes,
                // high byte first.
                if(_addressBytes == null)
                {
                    _addressBytes = Is10Bit ? new byte[] { (byte)(addr >> 8), (byte)addr } : new byte[] { (byte)addr };
                }
                return _addressBytes;
            }
        }
        private byte[] _addressBytes;

        public byte[] ProperAddressBytes
        {
            get
            {
                if (_properAddressBytes == null)
                {
                    var properAddress = ProperAddress;
                    _properAddressBytes = Is10Bit ? new byte[] { (byte)(properAddress >> 8), (byte)properAddress } : new byte[] { (byte)properAddress };
                }
                return _properAddressBytes;
            }
        }
        private byte[] _properAddressBytes;

        public I2CAddr(int addr)
        {
            this.addr = addr;
        }

        #region Constructors
        public static I2CAddr I2C_7bit(byte addr)
        {
            return new I2CAddr(addr << 1);
        }

        public static I2CAddr I2C_8bit(byte addr)
        {
            return new I2CAddr(addr);
        }

        public static I2CAddr I2C_10bit(Int16 addr)
        {
            // Bits 8-9 move up to bits 9-10 and 0xF000 marks the form: 0x2A5 becomes 0xF4A5, which
            // ProperAddress turns back into 0x2A5.
            return new I2CAddr((((addr & 0x300) << 1) | addr & 0xFF) | 0xF000);
        }

        public static I2CAddr I2C_Hex(string addr)
        {
            return new I2CAddr(ByteUtil.HexToInt(addr));
        }
        #endregion Constructors

        public bool Is10Bit
        {
            get
            {
                return ((addr & 0xF100) == 0xF000);
            }
        }
        public string Hex
        {
            get
            {
                return (Is10Bit) ? ((Int16)addr).ToString("X4") : ((byte)addr).ToString("X2");
            }
        }
        public int Address
        {
            get
            {
                return addr;
            }
        }
        public int ProperAddress
        {
            get
            {
                // For a 7-bit address 0x50, stored as 0xA0, this gives 0x50; a low bit kept by
                // I2C_8bit is dropped here.
                return (Is10Bit) ? ((addr & 0x0600) >> 1 | addr & 0xFF) : (addr & 0xFE) >> 1;
            }
        }
    }
}
