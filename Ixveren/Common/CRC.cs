/*
 * Table-driven CRC calculator in which the base class builds a 256-entry table from the
 * polynomial, shifts the register right one byte per input byte, and subclasses supply preset
 * parameters. Polynomial, initial and XOR values are stored bit-reversed so the right-shifting
 * table loop can use them directly. CRC16 overrides the property accessors to move its 16-bit
 * values into the upper half before that reversal. Callers construct an instance and call
 * ComputeChecksumBytes, which on a little-endian host returns the register most significant byte
 * first.
 */
using System;
using System.Linq;

namespace Ixveren.Common
{
    public abstract class CRC
    {
        /// <summary>
        /// Stored bit-reversed; the public getters reverse again on read, so they return the value
        /// as it was given.
        /// </summary>
        private uint _Polynomial;
        private uint _InitialValue;
        private uint _XorValue;

        public virtual uint Polynomial
        {
            get { return ByteUtil.ReverseBits32(_Polynomial); }
            protected set { _Polynomial = ByteUtil.ReverseBits32(value); }
        }
        public virtual uint InitialValue
        {
            get { return ByteUtil.ReverseBits32(_InitialValue); }
            set { _InitialValue = ByteUtil.ReverseBits32(value); }
        }
        public virtual uint XorValue
        {
            get { return ByteUtil.ReverseBits32(_XorValue); }
            set { _XorValue = ByteUtil.ReverseBits32(value); }
        }
        public bool Reflect { get; set; }

        private uint ComputeChecksum(byte[] bytes, uint initialValue, uint xorValue, bool reflect)
        {
            uint crc = initialValue;
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte b = Reflect ? ByteUtil.ReverseBits8(bytes[i]) : bytes[i];
                // The low eight bits of register XOR byte index the table while the register
                // shifts right by eight, matching the right-shifting table built in the
                // constructor.
                crc = table[(crc ^ b) & (0xff)] ^ (crc >> 8);
            }
            crc = crc ^ xorValue;
            if (reflect)
            {
                crc = ByteUtil.ReverseBits32(crc);
            }
            return crc;
        }

        public virtual byte[] ComputeChecksumBytes(byte[] bytes)
        {
            return BitConverter.GetBytes(ComputeChecksum(bytes, _InitialValue, _XorValue, Reflect)).Reverse().ToArray();
        }

        uint[] table;

        /// <summary>
        /// These assignments go through virtual accessors, so in CRC16 the overrides run and put
        /// the 16-bit values in the upper half before reversal. The table is built afterwards
        /// because it reads _Polynomial.
        /// </summary>
        public CRC(uint poly, uint initialValue, uint xorValue, bool reflect)
        {
            Polynomial = poly;
            InitialValue = initialValue;
            XorValue = xorValue;
            Reflect = reflect;

            table = new uint[256];

            uint temp = 0;
            for (uint i = 0; i < table.Length; ++i)
            {
                temp = i;
                for (int j = 8; j > 0; --j)
                {
                    if ((temp & 1) == 1)
                    {
                        temp = (temp >> 1) ^ _Polynomial;
                    }
                    else
                    {
                        temp >>= 1;
                    }
                }
                table[i] = temp;
            }

        }
    }

    public class CRC32 : CRC
    {
        #region Constructor
        public CRC32(
            uint poly = 0x04C11DB7,
            uint initialValue = 0xFFFFFFFF,
            uint xorValue = 0xFFFFFFFF,
            bool reflect = false
            ) : base(poly, initialValue, xorValue, reflect) { }
        #endregion
    }

    public class CRC16 : CRC32
    {
        #region Configurations
        public override uint Polynomial
        {
            get { return base.Polynomial >> 16; }
            protected set { base.Polynomial = value << 16; }
        }
        public override uint InitialValue
        {
            get { return base.InitialValue >> 16; }
            set { base.InitialValue = value << 16; }
        }
        public override uint XorValue
        {
            get { return base.XorValue >> 16; }
            set { base.XorValue = value << 16; }
        }
        /// <summary>
        /// For a 16-bit setup the register never leaves its low 16 bits, which are bytes 2 and 3 of
        /// the base result; with Reflect set, ReverseBits32 moves them to the top half, bytes 0 and
        /// 1.
        /// </summary>
        public override byte[] ComputeChecksumBytes(byte[] bytes)
        {
            byte[] crc = base.ComputeChecksumBytes(bytes);
            if (!Reflect)
                return new byte[] { crc[2], crc[3] };
            else
                return new byte[] { crc[0], crc[1] };
        }
        #endregion

        #region Constructor
        public CRC16(
            uint poly = 0x8005,
            uint initialValue = 0x0000,
            uint xorValue = 0x0000,
            bool reflect = false) : base(poly, initialValue, xorValue, reflect) { }
        #endregion
    }

    public class CRC16Modbus : CRC16
    {
        public CRC16Modbus() : base(0x8005, 0xFFFF, 0x0000, false) { }
    }

    public class CRC16CCITT_FFFF : CRC16
    {
        public CRC16CCITT_FFFF() : base(0x1021, 0xFFFF, 0x0000, true) { }
    }

    public class CRC16CCITT_1D0F : CRC16
    {
        public CRC16CCITT_1D0F() : base(0x1021, 0x1D0F, 0x0000, true) { }
    }
}
