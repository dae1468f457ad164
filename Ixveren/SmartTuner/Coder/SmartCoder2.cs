/*
 * Drives a USB HID board through a layered protocol: each command payload becomes a message
 * (big-endian 16-bit length, payload, CRC-16 checksum), which is cut into packets of up to 60 data
 * bytes, each sent in a 64-byte HID report. MessageWrite is the entry point for the power,
 * TX-disable, optic-detection and I2C operations: it connects if needed, sends through
 * MessageWriteImpl, reassembles the reply through MessageReadImpl and checks the leading status
 * byte. Multi-packet transfers are paced by CONTINUE exchanges in both directions, so the write
 * and read routines call each other. Buffers, packet counter and cached states are shared instance
 * fields, so exchanges must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixveren.Common;
using Ixveren.Common.HID;
using Ixveren.Common.USB;
using Ixveren.SmartTuner.Optic;

namespace Ixveren.SmartTuner.Coder
{
    class SmartCoder2 : HIDCoderBase
    {
        /// <summary>Handler for debugging notifications about packets exchanged with the SmartCoder²</summary>
        public delegate void BoardCommEventHandler(object sender, BoardCommEventArgs e);

        /// <summary>Arguments for the <see cref="BoardCommEventHandler"/> event</summary>
        public class BoardCommEventArgs : EventArgs
        {
            public BoardCommType CommType { get; set; }
            public BoardCommDirection CommDirection { get; set; }
            public byte[] Data { get; set; }
            public DateTime AbsoluteTime { get; set; }
            public TimeSpan RelativeTime { get; set; }

            /// <summary>
            /// connectTime is used only to derive RelativeTime; AbsoluteTime is taken from the
            /// local clock at construction, so RelativeTime is the time elapsed since connecting.
            /// </summary>
            public BoardCommEventArgs(DateTime connectTime, BoardCommType commType, BoardCommDirection commDirection, byte[] data)
            {
                CommType = commType;
                CommDirection = commDirection;
                Data = data;
                AbsoluteTime = DateTime.Now;
                RelativeTime = AbsoluteTime - connectTime;
            }
        }

        #region Nested classes
        public enum BoardCommType
        {
            /// <summary>Physical HID transaction</summary>
            HID = 0,
            /// <summary>BLE packet</summary>
            PACKET = 1,
            /// <summary>Communication message (i.e. set of packets with checksum)</summary>
            MESSAGE = 2,
            /// <summary>Payload (command format list)</summary>
            PAYLOAD = 3
        };

        public enum BoardCommDirection
        {
            TO_BOARD = 0,
            FROM_BOARD = 1
        };

        /// <summary>Exception type for all communication failures</summary>
        public class CommException : Exception
        {
            public CommException(string message)
                : base("Communication error: " + message)
            {
            }
        }

        /// <summary>Exception type for communication errors detected at the client (e.g. checksum was bad, etc.)</summary>
        public class CommClientException : CommException
        {
            public readonly SCResult result;
            public CommClientException(SCResult result)
                : base("(client) " + result.ToString())
            {
                this.result = result;
            }
        }

        /// <summary>Exception type for communication errors detected at the board (e.g. command failed execution on the board)</summary>
        public class CommBoardException : CommException
        {
            public readonly SCResult result;
            public readonly byte[] resultData;

            public CommBoardException(byte result)
                : this(new byte[] { result })
            {
            }

            /// <summary>
            /// The first response byte is read as the board's status code; a null or empty reply
            /// falls back to ERROR_INTERNAL so that result always holds a value.
            /// </summary>
            public CommBoardException(byte[] resultData)
                : base(FormatMessage(resultData))
            {
                if (resultData == null || resultData.Length == 0)
                    this.result = SCResult.ERROR_INTERNAL;
                else
                    this.result = (SCResult)resultData[0];
                this.resultData = resultData;
            }

            /// <summary>
            /// A status byte with no named SCResult member is still formatted, because an undefined
            /// enum value prints as its number.
            /// </summary>
            private static string FormatMessage(byte[] resultData)
            {
                if (resultData == null || resultData.Length == 0)
                    return "Board replied [empty response?]";
                else
                    return string.Format("Board replied {0} ({1})", (SCResult)resultData[0], ByteUtil.ByteArrayToHex(resultData));
            }
        }
        #endregion

        #region Constants
        /// <summary>
        /// Both defaults are in milliseconds. MessageWrite uses the HID value for the first
        /// response packet and passes the BLE value as the follow-up timeout for every later packet
        /// on the HID path.
        /// </summary>
        static readonly int DEFAULT_TIMEOUT_HID = 200;
        static readonly int DEFAULT_TIMEOUT_BLE = 200;

        /// <summary>
        /// A request message is 2 length bytes, payload and 2 checksum bytes, so the largest
        /// payload requestBuf can hold is 260 - 4 = 256 bytes; a longer one makes Array.Copy in
        /// MessageWriteImpl throw.
        /// </summary>
        static readonly int SMARTCODER_MAX_REQUEST_SIZE = 260;
        static readonly int SMARTCODER_MAX_RESPONSE_SIZE = 260;

        // board packet format
        static readonly int PACKET_OFFSET_PACKETNUM = 0;
        /// <summary>
        /// Packet layout: byte 0 is the sequence number with flag bits, byte 1 is the data length,
        /// data starts at byte 2, and one footer byte follows the data.
        /// </summary>
        static readonly int PACKET_OFFSET_LEN = 1;
        static readonly int PACKET_OFFSET_PAYLOAD = 2;
        static readonly int PACKET_LEN_FOOTER = 1;

        // board message format
        static readonly int MESSAGE_OFFSET_MSGLEN = 0;
        static readonly int MESSAGE_OFFSET_PAYLOAD = 2;
        static readonly int MESSAGE_LEN_CHECKSUM = 2;

        static readonly int HID_REPORT_LEN = 64;
        /// <summary>
        /// 60 data bytes plus 3 packet overhead bytes plus the report ID byte fill exactly one
        /// 64-byte HID report.
        /// </summary>
        static readonly int PACKET_SIZE_HID = 60;
        static readonly int PACKET_SIZE_BLE = 20; // minimum supported BLE MTU

        static readonly byte HID_REPORT_IN_ID = 0xF2;
        static readonly byte HID_REPORT_OUT_ID = 0xF1;

        static readonly byte CMD_CONTINUE = 0x01;

        /// <summary>
        /// The packet-number byte keeps its low 6 bits for the sequence number and uses the top two
        /// bits for the START and END flags, so 0x40 is the first packet and 0xC0 a message that
        /// fits in one packet.
        /// </summary>
        static readonly byte PACKET_FLAG_START = 0x40;
        static readonly byte PACKET_FLAG_END = 0x80;
        static readonly byte PACKETNUM_MASK = 0x3F;
        #endregion

        #region Instance variables
        /// <summary>Counter used for debugging, it reveals dropped packets if any</summary>
        private byte packetCounter = 0;

        /// <summary>Last known value of TX-Enabled GPIO, or null if we don't know yet</summary>
        private bool? txEnabled = null;
        #endregion

        #region Enumerations
        public const ushort EXPECTED_USB_VENDOR = 0x1915;
        public const ushort EXPECTED_USB_PRODUCT = 0xdeb1;

        public enum SCResult : byte
        {
            OK = 0x0,
            CONTINUE = 0x1,

            COMM_ERROR_INTERNAL = 0x10,
            COMM_ERROR_PACKET_TOO_SHORT = 0x11,
            COMM_ERROR_PACKET_WRONG_PACKETNUM = 0x12,
            COMM_ERROR_PACKET_LEN_MISMATCH = 0x13,
            COMM_ERROR_MESSAGE_TRUNCATED = 0x14,
            COMM_ERROR_MESSAGE_OVERFLOW = 0x15,
            COMM_ERROR_MESSAGE_LEN_MISMATCH = 0x16,
            COMM_ERROR_MESSAGE_BAD_CHECKSUM = 0x17,
            COMM_ERROR_RESPONSE_IN_PROGRESS = 0x18,
            COMM_ERROR_RESPONSE_NOT_SET = 0x19,

            ERROR_INTERNAL = 0x20,
            ERROR_UNKNOWN_COMMAND = 0x21,
            ERROR_NOT_IMPLEMENTED = 0x22,
            ERROR_INVALID_ARGUMENTS = 0x23,

            ERROR_I2C_INTERNAL = 0x30,
            ERROR_I2C_NACK = 0x31,
            ERROR_I2C_BUSY = 0x32
        }

        public enum SCCmd : byte
        {
            CONTINUE = 0x01,
            BOARDINFO_READ = 0x02,
            BOARDINFO_WRITE = 0x43,

            OPTICSTATUSSUPPORT_READ = 0x08,

            BOARDSTATUS_READ = 0x10,
            BOARDSTATUS_WRITE = 0x11,
            OPTICSPRESENT_READ = 0x12,
            POWER_READ = 0x14,
            POWER_WRITE = 0x15,
            TXDISABLE_READ = 0x16,
            TXDISABLE_WRITE = 0x17,
            OPTICSTATUS_READ = 0x18,

            I2C_READ = 0x30,
            I2C_WRITE = 0x31,
            I2C_ACKPOLL = 0x32,

            TEST = 0x7F
        }

        public enum SCBoardInfo : byte
        {
            PROTOCOL = 0x00,
            NAME = 0x01,
            SERIAL = 0x02,
            HWVER = 0x03,
            FWVER = 0x04,
            SLOTS = 0x10,
            STATUSINDS = 0x20,
            SENSORS = 0x30,
            POWERMONS = 0x31
        }

        public enum SCBoardSlot
        {
            NONE = 0x00,
            SFP = 0x01,
            XFP = 0x02,
            QSFP = 0x03,
            QSFPDD = 0x04,
            MULTIPLE = 0xFF
        }

        public enum SCBoardStatus
        {
            LED = 0x20,
            POWERMON = 0x30
        }

        public enum SCLEDMode : byte
        {
            /// <summary>
            /// Both modes sit in bit 5: STEADY is 0x00 and PULSE is 0x20.
            /// </summary>
            STEADY = 0 << 5,
            PULSE = 1 << 5
        }

        [Flags]
        public enum SCBatteryGPIOs : byte
        {
            PIN_CHG_EN_LO = 1 << 0,
            PIN_CHG_EN_HI = 1 << 1,
            PIN_CHG_DONE = 1 << 2,
            PIN_VBUS_PRESENT = 1 << 3
        }

        public enum SCPowermonSubindex
        {
            MAIN_12V_RAIL_CURRENT = 0, // "12v main current usage"
            POWER_3P3_RAIL_CURRENT,    // "3.3v rail current usage"
            POWER_5P0_RAIL_CURRENT,    // "5v rail current usage"
            LOCAL_TEMP                 // "Board temperature sensor local temperature"
        }

        public enum SCPowermonOutput : byte
        {
            FIXEDPOINT = 0x00, // Signed fixed-point (6.10) value in native units for that reading
            RAW = 0x01         // Celsius for temperature, volts for voltage, amps for current
        }

        [Flags]
        public enum I2CFlags : byte
        {
            /// <summary>
            /// These bits are OR-ed into the same byte as the upper bits of the I2C device address
            /// when the I2C requests are built.
            /// </summary>
            STOP = 0x80,
            START = 0x40,
            TENBIT = 0x04
        }

        public enum SCPowermonGroup : byte
        {
            OPTIC = 0,
            BOARD = 1
        }

        public enum SCTestCmd : byte
        {
            CHARGE_BATTERY = 0x00,
            BUTTON_TEST = 0x01,
            READ_BATTERY_GPIOS = 0x02
        }
        #endregion

        #region Properties
        public override string CoderType { get { return "SmartCoder²"; } }
        #endregion

        #region Factory methods
        /// <summary>
        /// Task.Yield makes the caller resume asynchronously before the new instance is returned;
        /// no board traffic happens here.
        /// </summary>
        public static async Task<SmartCoder2> Create(Device device)
        {
            SmartCoder2 result = new SmartCoder2(device);
            await Task.Yield();
            return result;
        }
        #endregion

        #region Constructors
        public SmartCoder2(Device dev)
            : base(dev)
        {
            // One slot per supported form factor, registered in this order; DetectOptics maps the
            // board's slot code back onto these through slotsByForm.
            AddSlot(new CoderSlot { Coder = this, Form = OpticForm.SFP });
            AddSlot(new CoderSlot { Coder = this, Form = OpticForm.XFP });
            AddSlot(new CoderSlot { Coder = this, Form = OpticForm.QSFP });
            AddSlot(new CoderSlot { Coder = this, Form = OpticForm.QSFPDD });
        }
        #endregion

        #region Lifecycle
        protected override void OnDetach()
        {
            // Forgetting the TX state makes the first SetTxEnabled after the next attach send its
            // command again.
            txEnabled = null;
            base.OnDetach();
        }
        #endregion

        #region Other public members
        public override async Task<IEnumerable<ISlot>> DetectOptics()
        {
            // The reply is [status, slot code]; the status is already checked by MessageWrite.
            // MULTIPLE returns every slot, and NONE or any unknown code gives an empty list.
            byte[] resp = await MessageWrite(ByteUtil.MakeByteArray(SCCmd.OPTICSPRESENT_READ));

            switch ((SCBoardSlot)resp[1])
            {
                case SCBoardSlot.SFP: return slotsByForm[OpticForm.SFP];
                case SCBoardSlot.XFP: return slotsByForm[OpticForm.XFP];
                case SCBoardSlot.QSFP: return slotsByForm[OpticForm.QSFP];
                case SCBoardSlot.QSFPDD: return slotsByForm[OpticForm.QSFPDD];
                case SCBoardSlot.MULTIPLE: return slots;
                default: return new List<ISlot>();
            }
        }

        /// <summary>
        /// Cached board-wide power state. GetPower returns only this cache; it is refreshed from
        /// the board by ReadPower and updated after each successful POWER_WRITE.
        /// </summary>
        private bool power = false;

        public override bool GetPower(ISlot slot)
        {
            return power;
        }

        public override async Task SetPower(ISlot slot, bool power)
        {
            // The cache changes only after the write returns, so a failed command leaves the
            // previous value in place.
            await MessageWrite(ByteUtil.MakeByteArray(SCCmd.POWER_WRITE, (power ? 1 : 0)));
            this.power = power;
        }

        protected override async Task SetPowerAllOff()
        {
            await MessageWrite(ByteUtil.MakeByteArray(SCCmd.POWER_WRITE, 0));
            power = false;
        }

        private async Task<bool> ReadPower()
        {
            byte[] resp = await MessageWrite(ByteUtil.MakeByteArray(SCCmd.POWER_READ));
            // Any nonzero second byte of the reply counts as powered on, and the result is also
            // stored in the cache.
            return (power = (resp[1] != 0));
        }

        /// <summary>TX Enable/Reset for specified slot</summary>
        /// <param name="enabled">{false: turn off output, true: turn on output}</param>
        public override async Task SetTxEnabled(ISlot slot, bool enabled)
        {
            // Skips the board round trip when the requested state matches the cache; the slot
            // argument plays no part.
            if (txEnabled != enabled)
            {
                // The board command is a TX-disable, so the value is inverted: enabling sends 0
                // and disabling sends 1.
                byte[] resp = await MessageWrite(ByteUtil.MakeByteArray(SCCmd.TXDISABLE_WRITE, (enabled ? 0 : 1)));
                if (resp[0] != 0)
                    throw new CommBoardException(resp[0]);
                txEnabled = enabled;
            }
        }

        public override async Task<RegArray> Read(CommTarget commTarget, ISlot slot, I2CAddr device, int? addr, int regCount, int bytesPerReg, bool silentFail = false)
        {
            try
            {
                Exception ex = null;
                RegArray result = RegArray.ERROR;
                // With a register address, it is first written to the device with START but no
                // STOP. The following read request sets both flags.
                if (addr != null)
                {
                    var reqWrite = ByteUtil.MakeByteArray(
                        SCCmd.I2C_WRITE,
                        ((device.ProperAddress >> 8) | (int)I2CFlags.START | (device.Is10Bit ? (int)I2CFlags.TENBIT : 0)),
                        device.ProperAddress,
                        addr == null ? new byte[] { } : new byte[] { (byte)addr });
                    byte[] respWrite = await MessageWrite(reqWrite, null, !silentFail);
                    if (respWrite[0] != 0)
                    {
                        ex = ReturnOrThrow(silentFail, new CommBoardException(respWrite[0]));
                    }
                }

                if (ex == null)
                {
                    // Reads regCount * bytesPerReg bytes in one request; for example 4 registers
                    // of 2 bytes ask for 8 bytes, and the reply must be a status byte followed by
                    // exactly 8 data bytes.
                    var reqRead = ByteUtil.MakeByteArray(
                        SCCmd.I2C_READ,
                        ((device.ProperAddress >> 8) | (int)(I2CFlags.START | I2CFlags.STOP) | (device.Is10Bit ? (int)I2CFlags.TENBIT : 0)),
                        device.ProperAddress,
                        regCount * bytesPerReg);
                    // The status byte is checked here rather than in MessageWrite, so a board
                    // failure goes through ReturnOrThrow with silentFail.
                    byte[] respRead = await MessageWrite(reqRead, null, false);
                    if (respRead[0] != 0)
                    {
                        ex = ReturnOrThrow(silentFail, new CommBoardException(respRead[0]));
                    }
                    else
                    {
                        // Drops the leading status byte so only device data is left for the length
                        // check and the RegArray.
                        byte[] data = respRead.ByteArraySlice(1);
                        if (data.Length != regCount * bytesPerReg)
                        {
                            ex = ReturnOrThrow(silentFail, new CommException("Read operation failed (not all data transferred)."));
                        }
                        else
                        {
                            result = new RegArray(bytesPerReg, data);
                        }
                    }
                }

                // Each outcome is logged exactly once on this path, with either the error or the
                // data read.
                if (ex != null)
                {
                    LogRead(commTarget, device, addr, bytesPerReg, regCount, ex);
                    return RegArray.ERROR;
                }
                else
                {
                    LogRead(commTarget, device, addr, result);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown from the exchange or from ReturnOrThrow is logged with the
                // requested sizes and then rethrown unchanged.
                LogRead(commTarget, device, addr, bytesPerReg, regCount, ex);
                throw;
            }
        }

        public override async Task<bool> Write(
            CommTarget commTarget, ISlot slot, I2CAddr device, int? addr, RegArray data, bool ignoreNack = false, bool silentFail = false)
        {
            bool result = false;

            try
            {
                Exception ex = null;
                // A single write transaction with START and STOP: flag/address byte, address, the
                // optional register address byte, then the register data.
                byte[] req = ByteUtil.MakeByteArray(
                    SCCmd.I2C_WRITE,
                    ((device.ProperAddress >> 8) | (int)(I2CFlags.START | I2CFlags.STOP) | (device.Is10Bit ? (int)I2CFlags.TENBIT : 0)),
                    device.ProperAddress,
                    addr != null ? new byte[] { (byte)addr } : new byte[] { },
                    data.ToByteArray());

                // As in Read, the status is checked here so silentFail can decide how a board
                // error is handled.
                byte[] resp = await MessageWrite(req, null, false);
                if (resp[0] != 0)
                {
                    ex = ReturnOrThrow(silentFail, new CommBoardException(resp[0]));
                }

                if (ex != null)
                {
                    LogWrite(commTarget, device, addr, data, ex);
                    return false;
                }
                else
                {
                    LogWrite(commTarget, device, addr, data, null);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                LogWrite(commTarget, device, addr, data, ex);
                throw;
            }

            return result;
        }

        public override async Task<bool> AckPoll(CommTarget commTarget, ISlot slot, I2CAddr device, int msTimeout)
        {
            // The timeout is sent as two bytes, high then low, and no START or STOP flag is set
            // here, only the 10-bit flag when needed.
            var req = ByteUtil.MakeByteArray(
                SCCmd.I2C_ACKPOLL,
                ((device.ProperAddress >> 8) | (device.Is10Bit ? (int)I2CFlags.TENBIT : 0)),
                device.ProperAddress,
                msTimeout >> 8,
                msTimeout);

            var resp = await MessageWrite(req, null, false);
            // Only the status byte decides the result: board errors give false instead of an
            // exception, because MessageWrite is told not to check the status.
            return resp[0] == 0;
        }
        #endregion

        #region Other protected members
        /// <summary>
        /// Reads the board's power state into the cache, then turns power off and disables TX.
        /// Because TX state is one cached flag for the board, the second SetTxEnabled call finds it
        /// already false and sends nothing.
        /// </summary>
        protected override async Task Configure()
        {
            await ReadPower();
            await SetPower(null, false);
            await SetTxEnabled(slotsByForm[OpticForm.SFP][0], false);
            await SetTxEnabled(slotsByForm[OpticForm.XFP][0], false);
            Configured = true;
        }
        #endregion

        /// <summary>
        /// Opens the connection only for the length of this call if it was closed, and closes it
        /// again in finally even when the exchange throws.
        /// </summary>
        protected async Task<byte[]> MessageWrite(byte[] payload, int? msTimeout = null, bool checkStatusByte = true)
        {
            bool wasConnected = Connected;
            if (!wasConnected)
                await Connect();

            try
            {
                // Each payload byte is logged as a one-byte register value, in the same log as
                // device accesses.
                LogWrite(CommTarget.REGISTER, null, null, new RegArray(1, payload), null);

                await MessageWriteImpl(payload, PACKET_SIZE_HID, DEFAULT_TIMEOUT_HID, DEFAULT_TIMEOUT_BLE, PacketReadHID, PacketWriteHID);
                byte[] response = await MessageReadImpl(
                    PACKET_SIZE_HID,
                    msTimeout ?? DEFAULT_TIMEOUT_HID,
                    DEFAULT_TIMEOUT_BLE,
                    PacketReadHID,
                    PacketWriteHID);

                LogRead(CommTarget.REGISTER, null, null, new RegArray(1, response));

                // A nonzero first byte means the board reported a failure; the whole response goes
                // into the exception so its message shows all returned bytes.
                if (checkStatusByte && response[0] != 0)
                    throw new CommBoardException(response);
                return response;
            }
            finally
            {
                if (!wasConnected)
                    await Disconnect();
            }
        }

        /// <summary>Output a command or response to the device and wait for the response</summary>
        /// <param name="packetRead">Function to perform a physical read (from HID or BLE, without the need to stick our L1 format on the packet - it's already there)</param>
        /// <param name="packetWrite">Function to perform a physical write (from HID or BLE, with the need to stick an appropriate L1 format on the packet)</param>
        private async Task MessageWriteImpl(
            byte[] payload,
            int maxPacketLen,
            int initialTimeout,
            int followupTimeout,
            Func<int, Task<byte[]>> packetRead,
            Func<byte[], int, Task> packetWrite)
        {
            // Worked example: a 100-byte payload gives a 104-byte message, sent as a 60-byte
            // packet (byte 0 = 0x40) and then a 44-byte packet (byte 0 = 0x81).
            int payloadLen = payload.Length;
            int messageLenWithOverhead = MESSAGE_OFFSET_PAYLOAD + payloadLen + MESSAGE_LEN_CHECKSUM;

            // prepare message to be transported
            requestBuf[MESSAGE_OFFSET_MSGLEN] = (byte)((payloadLen >> 8) & 0xFF);
            requestBuf[MESSAGE_OFFSET_MSGLEN + 1] = (byte)(payloadLen & 0xFF);
            // The checksum covers the payload only, not the two length bytes ahead of it.
            Array.Copy(payload, 0, requestBuf, MESSAGE_OFFSET_PAYLOAD, payload.Length);

            Array.Copy(checksum.ComputeChecksumBytes(payload), 0,
                requestBuf, MESSAGE_OFFSET_PAYLOAD + payload.Length, MESSAGE_LEN_CHECKSUM);

            byte[] requestWithMessageLen = requestBuf.ByteArraySlice(MESSAGE_OFFSET_MSGLEN, messageLenWithOverhead);

            // split transport message into packets
            bool initialPacket = true;
            byte packetNum = 0;
            int requestBufOffset = 0;
            bool endOfMessage = false;
            while (!endOfMessage)
            {
                // Every packet after the first waits for the board to answer with a CONTINUE
                // message; a status of 0, an empty reply or no reply means the board stopped
                // early.
                if (!initialPacket)
                {
                    byte[] respTransportResultCode = await MessageReadImpl(
                        maxPacketLen,
                        followupTimeout,
                        followupTimeout,
                        packetRead,
                        packetWrite);
                    if (respTransportResultCode == null || respTransportResultCode.Length < 1 || respTransportResultCode[0] == 0)
                        throw new CommClientException(SCResult.COMM_ERROR_INTERNAL);
                    // after first packet, expect a "Continue" packet
                    if (respTransportResultCode[0] != CMD_CONTINUE)
                        throw new CommBoardException(respTransportResultCode);
                }

                int needsOutputThisPacket = maxPacketLen;
                // The >= test marks a packet as last when it ends exactly at the message end, so a
                // 60-byte message on HID goes out as one packet flagged START and END.
                if (requestBufOffset + needsOutputThisPacket >= messageLenWithOverhead)
                {
                    needsOutputThisPacket = messageLenWithOverhead - requestBufOffset;
                    endOfMessage = true;
                }

                // Each packet is sized to its own data, so the last one is usually shorter than
                // the maximum; PacketWriteHID pads the HID report.
                byte[] currentPacket = new byte[PACKET_OFFSET_PAYLOAD + needsOutputThisPacket + PACKET_LEN_FOOTER];
                currentPacket[PACKET_OFFSET_PACKETNUM] = packetNum;
                if (requestBufOffset == 0) // first packet for this message
                    currentPacket[PACKET_OFFSET_PACKETNUM] |= PACKET_FLAG_START;
                if (endOfMessage) // last packet for this message
                    currentPacket[PACKET_OFFSET_PACKETNUM] |= PACKET_FLAG_END;
                currentPacket[PACKET_OFFSET_LEN] = (byte)needsOutputThisPacket;

                Array.Copy(requestWithMessageLen, requestBufOffset, currentPacket, PACKET_OFFSET_PAYLOAD, needsOutputThisPacket);

                currentPacket[currentPacket.Length - 1] = packetCounter++;

                // Sequence numbers wrap within 6 bits, so packet 63 is followed by packet 0 and
                // never touches the flag bits.
                packetNum = (byte)((packetNum + 1) & PACKETNUM_MASK);
                requestBufOffset += needsOutputThisPacket;

                initialPacket = false;

                await packetWrite(currentPacket, requestBufOffset == 0 ? initialTimeout : followupTimeout);
            }
        }

        /// <summary>
        /// Reads packets until one carries the END flag, copying their data into responseBuf, then
        /// checks the message length and checksum and returns only the payload.
        /// </summary>
        private async Task<byte[]> MessageReadImpl(
            int maxPacketLen,
            int initialTimeout,
            int followupTimeout,
            Func<int, Task<byte[]>> packetRead,
            Func<byte[], int, Task> packetWrite)
        {
            bool wasConnected = Connected;
            if (!wasConnected)
                await Connect();

            try
            {
                // receive response packets
                bool currentPacketFirst = true;
                byte expectedPacketNum = 0;
                int responseBufOffset = 0;
                byte[] currentPacket;
                do
                {
                    int timeout = currentPacketFirst ? initialTimeout : followupTimeout;
                    // Before every packet but the first, a one-byte CONTINUE message is sent to
                    // ask the board for the next one. That message is 5 bytes and fits in one
                    // packet, so this nested write never waits for a CONTINUE itself.
                    if (!currentPacketFirst)
                    {
                        // Send ContinuePcRsp here
                        await MessageWriteImpl(ByteUtil.MakeByteArray(CMD_CONTINUE), maxPacketLen, followupTimeout, followupTimeout, packetRead, packetWrite);
                    }

                    // read next packet
                    currentPacket = await packetRead(timeout);
                    ValidateReceivedPacket(expectedPacketNum, currentPacket);
                    // Only the first packet of a response must carry START; a missing START means
                    // the start of the message was lost.
                    if ((responseBufOffset == 0) && ((currentPacket[PACKET_OFFSET_PACKETNUM] & PACKET_FLAG_START) == 0))
                    {
                        // Received an invalid first response packet that did not have the START flag set
                        throw new CommClientException(SCResult.COMM_ERROR_MESSAGE_TRUNCATED);
                    }
                    // The running total is checked before copying, so a reply longer than 260
                    // bytes is rejected instead of overrunning responseBuf.
                    if (currentPacket[PACKET_OFFSET_LEN] + responseBufOffset > SMARTCODER_MAX_RESPONSE_SIZE)
                    {
                        // Received a message that is too large
                        throw new CommClientException(SCResult.COMM_ERROR_MESSAGE_OVERFLOW);
                    }

                    int responsePacketLen = currentPacket[PACKET_OFFSET_LEN] + PACKET_OFFSET_PAYLOAD + PACKET_LEN_FOOTER;
                    currentPacket.ByteArraySlice(0, responsePacketLen);
                    Array.Copy(currentPacket, PACKET_OFFSET_PAYLOAD /*skip packet overhead*/,
                                responseBuf, responseBufOffset /*skip earlier packets in this message*/,
                                currentPacket[PACKET_OFFSET_LEN]  /*this length covers as much as in the packet*/);
                    responseBufOffset += currentPacket[PACKET_OFFSET_LEN]; // advance to next packet destination offset

                    // Mirrors the sender's 6-bit wrap so ValidateReceivedPacket can spot lost or
                    // repeated packets.
                    expectedPacketNum = (byte)((expectedPacketNum + 1) & PACKETNUM_MASK);
                    currentPacketFirst = false;
                } while ((currentPacket[PACKET_OFFSET_PACKETNUM] & PACKET_FLAG_END) == 0);

                // response packets received, reassemble message
                if (responseBufOffset < MESSAGE_OFFSET_PAYLOAD + MESSAGE_LEN_CHECKSUM)
                    throw new CommClientException(SCResult.COMM_ERROR_MESSAGE_LEN_MISMATCH);

                // The payload length is big-endian: bytes 0x01 0x02 give 258.
                int messageLen = ((responseBuf[0] << 8) | responseBuf[1]);
                responseBuf.ByteArraySlice(0, MESSAGE_OFFSET_PAYLOAD + messageLen + MESSAGE_LEN_CHECKSUM);

                byte[] receivedPayload = responseBuf.ByteArraySlice(MESSAGE_OFFSET_PAYLOAD, messageLen);
                byte[] computedChecksum = checksum.ComputeChecksumBytes(receivedPayload);
                byte[] receivedChecksum = responseBuf.ByteArraySlice(MESSAGE_OFFSET_PAYLOAD + messageLen, MESSAGE_LEN_CHECKSUM);
                // The received checksum bytes must match the CRC computed over the received
                // payload byte for byte.
                if (!computedChecksum.SequenceEqual(receivedChecksum))
                    throw new CommClientException(SCResult.COMM_ERROR_MESSAGE_BAD_CHECKSUM);

                return receivedPayload;
            }
            finally
            {
                if (!wasConnected)
                    await Disconnect();
            }
        }

        private byte[] requestBuf = new byte[SMARTCODER_MAX_REQUEST_SIZE];
        private byte[] responseBuf = new byte[SMARTCODER_MAX_RESPONSE_SIZE];
        private byte[] requestHIDBuf = new byte[HID_REPORT_LEN];
        /// <summary>
        /// One checksum object is shared by both directions; it is applied to the payload bytes
        /// only.
        /// </summary>
        private CRC checksum = new CRC16CCITT_FFFF();

        private async Task<byte[]> PacketReadHID(int msTimeout)
        {
            // The first byte of every IN report must be the input report ID. The packet is taken
            // from the following bytes.
            byte[] response = await HIDRead(msTimeout, true);
            if (response[0] != HID_REPORT_IN_ID)
                throw new CommException(string.Format("Unexpected HID IN report ID: {0:X2}", response[0]));
            // response[2] is the packet's length byte (packet offset 1 after the report ID). For a
            // 64-byte report with length 5 this gives 2 + 5 + 1 = 8 packet bytes, so report
            // padding is dropped.
            return response.ByteArraySlice(1, Math.Min(response.Length - 1, PACKET_OFFSET_PAYLOAD + response[2] + PACKET_LEN_FOOTER));
        }

        private async Task PacketWriteHID(byte[] data, int msTimeout)
        {
            // Byte 0 carries the output report ID and the packet follows from byte 1.
            requestHIDBuf[0] = HID_REPORT_OUT_ID;
            Array.Copy(data, 0, requestHIDBuf, 1, data.Length);
            // The padding is cleared so the shared report buffer never carries bytes from a longer
            // earlier packet.
            if (data.Length + 1 < requestHIDBuf.Length)
            {
                // padding HID buffer
                Array.Clear(requestHIDBuf, data.Length + 1, requestHIDBuf.Length - data.Length - 1);
            }

            requestHIDBuf.ByteArraySlice(0, data.Length + 1);
            await HIDWrite(requestHIDBuf, msTimeout);
        }

        /// <summary>Check that the received packet is sane, and throw if not (otherwise do nothing)</summary>
        private void ValidateReceivedPacket(byte expectedPacketNum, byte[] packet)
        {
            // Three bytes is the smallest valid packet: number, length and footer with no data.
            if (packet == null || packet.Length < PACKET_OFFSET_PAYLOAD + PACKET_LEN_FOOTER)
                throw new CommClientException(SCResult.COMM_ERROR_PACKET_TOO_SHORT);

            // expected packet num does not match actual packet num
            byte packetNum = (byte)(packet[PACKET_OFFSET_PACKETNUM] & PACKETNUM_MASK);
            if (expectedPacketNum != packetNum)
            {
                // A packet that is exactly START|END with sequence 0 is a complete single-packet
                // reply. Its byte 4, after 2 packet-header bytes and 2 message-length bytes, is
                // the first payload byte and holds the board's status, so a nonzero value becomes
                // a board error instead of a sequence error.
                if (packet[PACKET_OFFSET_PACKETNUM] == (PACKET_FLAG_START | PACKET_FLAG_END)
                    && packet.Length > 4
                    && packet[4] != 0) // command success status
                    throw new CommBoardException(packet[4]); // this is a command nack'd by the board
                else
                    throw new CommClientException(SCResult.COMM_ERROR_PACKET_WRONG_PACKETNUM);
            }

            // expected payload length does not match actual payload length
            if (packet[PACKET_OFFSET_LEN] > (packet.Length - PACKET_OFFSET_PAYLOAD) /* length to byte that holds data length */)
                throw new CommClientException(SCResult.COMM_ERROR_PACKET_LEN_MISMATCH);
        }
    }
}
