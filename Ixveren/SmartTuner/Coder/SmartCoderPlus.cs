/*
 * Drives a USB HID board that carries SFP, XFP, QSFP, CFP, CFP2 and CFP4 cages, reading and
 * writing module registers over I2C and a control device on the board. Read and Write split a
 * transfer into pages through PagedRead and PagedWrite, and each page is turned into one command
 * packet by MakeHIDBuffer. HIDWriteChunked splits that packet into output reports, and
 * HIDReadChunked takes apart the reply, whose status byte is checked before data is used. Power
 * and transmitter state live in a board control device and are cached in fields, so that repeated
 * transmitter settings skip the bus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ixveren.SmartTuner.Optic;
using Ixveren.Common;

namespace Ixveren.SmartTuner.Coder
{
	class SmartCoderPlus : HIDCoderBase
	{
		// Command report
		const int REPORT_ID_CMD = 0xEF;
		const int CMD_WRITE = 0xF0;
		const int CMD_READ = 0xF1;
		const int CMD_RAW_READ = 0xF2;
		const int CMD_DEVICE = 0xF3;
		const int STATUS_OK = 0xE0;

		// Chunk report
		const int REPORT_ID_CHUNK = 0x02;

		// GPIO device
		static I2CAddr DEVICE_BOARD_CONTROL = I2CAddr.I2C_8bit(0xC0);

		// Control addresses
		const int CFP_MIN_ADDR = 0x8000;
		const int ADDR_POWER = 0x94;
		const int ADDR_MODULES_PRESENT = 0x95;
		const int ADDR_TX_DISABLE = 0x9A;

		// Constraints
		const int OUTPUT_REPORT_SIZE = 64;
		const int WRITE_TIMEOUT = 1000;
		const int BOARD_WRITE_DELAY = 50;
		const int CFP_DEVICE_ADDR = 0x01;
		const byte TX_ENABLED_ALL = 0xC0;
		const byte TX_ENABLED_I2C_ONLY = 0xF8;
		const byte TX_ENABLED_NONE = 0xFF;


		public class UnexpectedCoderPacketException : IOException
		{
			public UnexpectedCoderPacketException() : base("Unexpected packet structure received from board") { }
			public UnexpectedCoderPacketException(string details) : base("Unexpected packet structure received from board: " + details) { }
		}

		/// <summary>
		/// Declared here but not used by any of the code in this class.
		/// </summary>
		public enum LEDState
		{
			GreenPulse = 1,
			GreenSteady = 2,
			RedSteady = 3,
			BlueSteady = 4
		}

		const int ReadTimeout = 200;

		/// <summary>
		/// Cached power state. It is set only by SetPower after its write returns, and is shared by
		/// all slots.
		/// </summary>
		bool power = false;
		/// <summary>
		/// Cached transmitter state, where null means unknown. Any non-null value forces
		/// SetTxEnabled to write, since a bool never equals null.
		/// </summary>
		bool? txEnabled;

		public override string CoderType { get { return "SmartCoder+"; } }

		/// <summary>
		/// The constructor is private, so instances come only from this factory.
		/// </summary>
		public static async Task<SmartCoderPlus> Create(Ixveren.Common.USB.Device device)
		{
			var result = new SmartCoderPlus(device);
			await Task.Yield();
			return result;
		}

		/// <summary>
		/// Registers one slot for each of the six forms, and DetectOptics later looks up the first
		/// slot of each form.
		/// </summary>
		SmartCoderPlus(Ixveren.Common.USB.Device device) : base(device)
		{
			AddSlot(new CoderSlot { Coder = this, Form = OpticForm.SFP });
			AddSlot(new CoderSlot { Coder = this, Form = OpticForm.XFP });
			AddSlot(new CoderSlot { Coder = this, Form = OpticForm.QSFP });
			AddSlot(new CoderSlot { Coder = this, Form = OpticForm.CFP });
			AddSlot(new CoderSlot { Coder = this, Form = OpticForm.CFP2 });
			AddSlot(new CoderSlot { Coder = this, Form = OpticForm.CFP4 });
		}


		protected override void OnDetach()
		{
			// Clears the cached transmitter state so that the first SetTxEnabled after a reattach
			// reaches the board.
			txEnabled = null;
			base.OnDetach();
		}

		public override async Task<IEnumerable<ISlot>> DetectOptics()
		{
			var result = new List<ISlot>();

			if(Attached)
			{
				try
				{
					// Each of bits 0 to 5 of this register marks one cage as occupied. For
					// example, 0x09 sets bits 0 and 3, giving the SFP and CFP slots.
					var modulesPresent = await Read(CommTarget.BOARD_GPIO, null, DEVICE_BOARD_CONTROL, ADDR_MODULES_PRESENT, 1, 1);
					var bytes = modulesPresent.ToByteArray();

					if((bytes[0] & (1 << 0)) != 0)
						result.Add(slotsByForm[OpticForm.SFP][0]);
					if((bytes[0] & (1 << 1)) != 0)
						result.Add(slotsByForm[OpticForm.XFP][0]);
					if((bytes[0] & (1 << 2)) != 0)
						result.Add(slotsByForm[OpticForm.QSFP][0]);
					if((bytes[0] & (1 << 3)) != 0)
						result.Add(slotsByForm[OpticForm.CFP][0]);
					if((bytes[0] & (1 << 4)) != 0)
						result.Add(slotsByForm[OpticForm.CFP2][0]);
					if((bytes[0] & (1 << 5)) != 0)
						result.Add(slotsByForm[OpticForm.CFP4][0]);

				} catch(Exception)
				{

				}
			}

			// If reading the register fails, the exception is swallowed and whatever has been
			// added so far is returned, which is an empty list when the read itself throws.
			return result;
		}

		/// <summary>
		/// The slot is ignored because the board has a single power control.
		/// </summary>
		public override bool GetPower(ISlot slot) =>
			power;

		public override async Task SetPower(ISlot slot, bool power)
		{
			// Writes 1 or 0 to the power register. The cache is updated only if the write returns
			// without throwing.
			await Write(CommTarget.BOARD_GPIO, null, DEVICE_BOARD_CONTROL, ADDR_POWER, new RegArray(1, (byte)(power ? 1 : 0)), false);
			this.power = power;
		}

		protected override async Task SetPowerAllOff()
		{
			await SetPower(null, false);
		}

		async Task<bool> ReadPower()
		{
			var powerBytes = await Read(CommTarget.BOARD_GPIO, null, DEVICE_BOARD_CONTROL, ADDR_POWER, 1, 1);
			return 1 == powerBytes.ToByteArray()[0];
		}

		public override async Task SetTxEnabled(ISlot slot, bool txEnabled)
		{
			// Skips the bus when the value is unchanged. True writes TX_ENABLED_I2C_ONLY and false
			// writes TX_ENABLED_NONE.
			if(txEnabled != this.txEnabled)
			{
				await Write(CommTarget.BOARD_GPIO, null, DEVICE_BOARD_CONTROL, ADDR_TX_DISABLE, new RegArray(1, txEnabled ? TX_ENABLED_I2C_ONLY : TX_ENABLED_NONE), false);
				this.txEnabled = txEnabled;
			}
		}

		public override async Task<RegArray> Read(CommTarget commTarget, ISlot slot, I2CAddr device, int? startAddr, int regCount, int bytesPerReg, bool silentFail = false)
		{
			// A zero-count read becomes an address-only write, and the result reports only whether
			// that write succeeded.
			if(regCount == 0)
			{
				var success = await Write(commTarget, slot, device, startAddr, RegArray.EMPTY, false, silentFail);
				return success ? RegArray.EMPTY : RegArray.ERROR;
			}

			try
			{
				// Offsets at or above CFP_MIN_ADDR use at least two bytes per register, and a null
				// offset compares as false, so it uses one. A page holds 52 bytes: 52 registers at
				// one byte, or 26 from 0x8000.
				int boardBytesPerReg = Math.Max(bytesPerReg, startAddr >= CFP_MIN_ADDR ? 2 : 1);
				int regsPerPage = 52 / boardBytesPerReg;
				Exception pageError = null;

				var result = await PagedRead(
					startAddr,
					regCount,
					regsPerPage,
					false,
					boardBytesPerReg,
					async (addr, chunk, buffer, bufferOffset) =>
					{
						// Sized from the page's register count, so each page asks the board only
						// for its own registers.
						int bytesToRead = chunk * boardBytesPerReg;
						byte[] response = null;


						// Makes up to three attempts, and the status check after the loop uses the
						// reply from the last attempt.
						for(int retries = 0; retries < 3; retries++)
						{
							if(device.Is10Bit)
							{
								if(!startAddr.HasValue)
								{
									byte[] conform_data = new byte[]
									{
										0x00,
										device.AddressBytes[1],
										(byte)(bytesToRead >> 8),
										(byte)bytesToRead
									};

									// Passes the first address byte as the device field and puts
									// the second in the payload, followed by a big-endian byte
									// count.
									await HIDWriteChunked(MakeHIDBuffer(REPORT_ID_CMD, 0, CMD_READ, device.AddressBytes[0], null, conform_data));
								}
								else
								{
									byte[] conform_data = new byte[]
									{
										0x00,
										device.AddressBytes[1],
										(byte)addr
									};

									// A 10-bit address with a register offset is sent as a write
									// of the low address byte and the page's offset first, as in
									// Write. The raw read only follows once the board reports
									// STATUS_OK for that write.
									await HIDWriteChunked(MakeHIDBuffer(REPORT_ID_CMD, 0, CMD_WRITE, device.AddressBytes[0], null, conform_data));

									response = await HIDReadChunked();

									if(response.Length < 9 || response[8] != STATUS_OK)
									{
										log.Debug("Retrying...");
										continue;
									}

									byte[] data = new byte[]
									{
										0x00,
										device.AddressBytes[1],
										(byte)(bytesToRead >> 8),
										(byte)bytesToRead
									};
									await HIDWriteChunked(MakeHIDBuffer(REPORT_ID_CMD, 0, CMD_RAW_READ, device.AddressBytes[0], null, data));
								}
							}
							else
							{
								if(!startAddr.HasValue)
								{
									//Form a complete command
									byte[] data = new byte[]
									{
										0x00,
										0x00,
										(byte)(bytesToRead >> 8),
										(byte)bytesToRead
									};
									// Sets the low bit of the 8-bit address, which is the I2C read
									// flag, because no register offset is written first.
									await HIDWriteChunked(MakeHIDBuffer(REPORT_ID_CMD, 0, CMD_RAW_READ, device.AddressBytes[0] | 0x01, null, data));
								}
								else
								{
									//Form a complete command for data read at a specific location
									byte[] data = new byte[]
									{
										(byte)(addr.GetValueOrDefault() >> 8),
										(byte)(addr.GetValueOrDefault()),
										(byte)(bytesToRead >> 8),
										(byte)bytesToRead
									};
									await HIDWriteChunked(MakeHIDBuffer(REPORT_ID_CMD, 0, CMD_READ, device.AddressBytes[0], null, data));
								}
							}

							// The status byte is at index 8 of the unwrapped reply, and data
							// begins at index 9.
							response = await HIDReadChunked();

							if(response.Length >= 9 && response[8] == STATUS_OK)
							{
								break;
							}
							
							log.Debug("Retrying...");
						}

						if(response.Length < 9 || response[8] != STATUS_OK)
						{
							// This variable is shared by all pages, so a failed page marks the
							// whole read as failed even when later pages succeed.
							pageError = ReturnOrThrow(silentFail, new IOException("Read error"));
						}
						else
						{
							// Drops the 9 header bytes and the final byte of the reply.
							Array.Copy(response, 9, buffer, bufferOffset, response.Length - 10);
						}
					}
				);

				if(pageError != null)
				{
					LogRead(commTarget, device, startAddr, bytesPerReg, regCount, pageError);
					return RegArray.ERROR;
				}
				
				LogRead(commTarget, device, startAddr, result);

				return result;	

			} catch(Exception ex)
			{
				LogRead(commTarget, device, startAddr, bytesPerReg, regCount, ex);
				throw;
			}
		}

		public override async Task<bool> Write(CommTarget commTarget, ISlot slot, I2CAddr device, int? startAddr, RegArray data, bool ignoreNack = false, bool silentFail = false)
		{
			var result = false;

			try
			{
				Exception pageError = null;

				// Pages are sized in bytes, regsPerPage times boardBytesPerReg. This gives 52 at
				// one byte per register and 52 at two.
				int boardBytesPerReg = Math.Max(data.BytesPerRegister, startAddr >= CFP_MIN_ADDR ? 2 : 1);
				int regsPerPage = 52 / boardBytesPerReg;

				await PagedWrite(
					startAddr,
					data,
					regsPerPage * boardBytesPerReg,
					false,
					boardBytesPerReg,
					async (addr, chunk) =>
					{
						// The address prefix depends on the mode. A 10-bit device sends zero, its
						// second address byte and the low offset byte. A 7-bit device sends a
						// big-endian two-byte offset, or a single zero byte when there is data but
						// no offset, or nothing at all.
						byte[] address = new byte[0];
						if(device.Is10Bit)
						{
							if(startAddr.HasValue)
								address = new byte[] { 0x00, device.AddressBytes[1], (byte)addr };
							else
								address = new byte[] { 0x00, device.AddressBytes[1] };
						} 
						else
						{
							if(startAddr.HasValue)
								address = new byte[] { (byte)(addr >> 8), (byte)addr };
							else if(chunk.Length > 0)
								address = new byte[1];
						}

						if(address.Length + chunk.Length > 0)
						{
							await HIDWriteChunked(MakeHIDBuffer(REPORT_ID_CMD, 0, CMD_WRITE, device.AddressBytes[0], address, chunk));
						}
						else
						{
							// With nothing to send, a CMD_DEVICE packet with two zero bytes is
							// sent in place of an empty write.
							await HIDWriteChunked(MakeHIDBuffer(REPORT_ID_CMD, 0, CMD_DEVICE, device.AddressBytes[0], null, new byte[2]));
						}

						var response = await HIDReadChunked();

						// With ignoreNack set, the status is not inspected. After each accepted
						// page the code waits BOARD_WRITE_DELAY milliseconds.
						if(!ignoreNack && response[8] != STATUS_OK)
							pageError = ReturnOrThrow(silentFail, new IOException("Write error"));
						else
							await Task.Delay(BOARD_WRITE_DELAY);

						return pageError == null;
					}
				);

				if(pageError != null)
				{
					LogWrite(commTarget, device, startAddr, data, pageError);
					return false;
				}

				LogWrite(commTarget, device, startAddr, data);
				result = true;

			} catch(Exception ex)
			{
				LogWrite(commTarget, device, startAddr, data, ex);
				throw;
			}
			
			return result;
		}

		/// <summary>
		/// Sets the board to power off and transmitters disabled before marking the coder as
		/// configured.
		/// </summary>
		protected override async Task Configure()
		{
			await ReadPower();
			await SetPower(null, false);
			await SetTxEnabled(null, false);

			Configured = true;
		}

		async Task<byte[]> HIDReadChunked()
		{
			var hidBuffer = await HIDRead(ReadTimeout, true);
			if(hidBuffer.Length < 2)
				throw new UnexpectedCoderPacketException();

			// A reply must begin with 0x01, followed by a length byte. The length is clipped to
			// the bytes actually received, so a length of 200 in a 64-byte report yields 62 bytes.
			if(hidBuffer[0] != 0x01)
				throw new UnexpectedCoderPacketException();

			int bytesToRead = Math.Min(hidBuffer.Length - 2, hidBuffer[1]);
			var result = new byte[bytesToRead];
			Array.Copy(hidBuffer, 2, result, 0, bytesToRead);

			return result;
		}

		async Task HIDWriteChunked(byte[] hidBuffer)
		{
			byte chunkNum = 0;
			// Each report carries a 5-byte header and at most 59 payload bytes. A 70-byte packet
			// becomes chunk 0 with 59 bytes and chunk 1 with 11, and both carry the total length
			// 70 as a big-endian value in bytes 1 and 2.
			for(int i = 0; i < hidBuffer.Length; i += (OUTPUT_REPORT_SIZE - 5))
			{
				byte chunkLength = (byte)Math.Min(OUTPUT_REPORT_SIZE - 5, hidBuffer.Length - i);
				byte[] chunk = new byte[5 + chunkLength];

				chunk[0] = REPORT_ID_CHUNK;
				chunk[1] = (byte)((hidBuffer.Length & (0xFF << 8)) >> 8);
				chunk[2] = (byte)(hidBuffer.Length & 0xFF);
				chunk[3] = chunkNum;
				chunk[4] = chunkLength;

				Array.Copy(hidBuffer, i, chunk, 5, chunkLength);
				await HIDWrite(chunk, WRITE_TIMEOUT);
				chunkNum++;
			}
		}

		byte[] MakeHIDBuffer(int byte0, int byte1, int functionID, int deviceAddr, byte[] data1, byte[] data2, bool checksum = true)
		{
			if(data1 == null)
				data1 = new byte[0];
			if(data2 == null)
				data2 = new byte[0];

			// The length field counts everything after the first four bytes. For example, with
			// empty data1, four bytes of data2 and a checksum, the packet is 11 bytes and the
			// field holds 7.
			byte[] result = new byte[6 + data1.Length + data2.Length + (checksum ? 1 : 0)];
			result[0] = (byte)byte0;
			result[1] = (byte)byte1;
			result[2] = (byte)((result.Length - 4) >> 8);
			result[3] = (byte)(result.Length - 4);
			result[4] = (byte)functionID;
			result[5] = (byte)deviceAddr;
			Array.Copy(data1, 0, result, 6, data1.Length);
			Array.Copy(data2, 0, result, 6 + data1.Length, data2.Length);

			if(checksum)
				result[6 + data1.Length + data2.Length] = ByteUtil.Sum(result, 1, 1)[0];

			return result;
		}
	}
}
