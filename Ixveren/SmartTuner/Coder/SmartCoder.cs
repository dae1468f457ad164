/*
 * Drives a USB board built on an FT4222 bridge that acts as an I2C master to a 24-bit GPIO
 * expander, a board EEPROM and three optic slots (SFP, XFP, QSFP). Instances come only from
 * Create, and the other overrides are hooks for the base coder class. Read and Write carry all
 * register traffic and confirm each transfer with CheckI2CStatus. Pin work goes through
 * GetGPIOMultiple and SetGPIOMultiple, which map a 24-bit mask onto the expander's three
 * consecutive byte registers. Power and TX-enable state are cached in power and txEnabledBySlot.
 */
using FTD2XX_NET;
using Ixveren.Common;
using Ixveren.SmartTuner.Optic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Ixveren.SmartTuner.Coder
{
	internal class SmartCoder : FTDICoderBase
	{
		#region Types
		/// <summary>
		/// Pins read as inputs on the 24-bit expander. Bit n lives in byte n/8, so the SFP bits are
		/// in byte 0, the XFP bits in byte 1 and the QSFP bits in byte 2. The union of these values
		/// also sets the pin directions in GetOutputBits and CheckGPIOConfig.
		/// </summary>
		[Flags]
		private enum GPIO_INPUT : uint
		{
			NONE = 0,
			SFP_SEL = (1 <<  1),
			SFP_TXFAULT = (1 <<  3),
			SFP_LOS = (1 <<  4),
			XFP_LOS = (1 <<  8),
			XFP_MODNR = (1 <<  9),
			XFP_SEL = (1 << 10),
			XFP_INT = (1 << 11),
			QSFP_MODPRSL = (1 << 18),
			QSFP_INTL = (1 << 19),
		}

		/// <summary>
		/// Driven pins, numbered the same way as GPIO_INPUT. PWR_ON at bit 7 is a single power line
		/// shared by all slots.
		/// </summary>
		[Flags]
		private enum GPIO_OUTPUT : uint
		{
			NONE = 0,
			SFP_MD0 = (1 <<  0),
			SFP_TXEN = (1 <<  2),
			PWR_ON = (1 <<  7),
			XFP_PDOWN_RST = (1 << 12),
			XFP_TXEN = (1 << 13),
			QSFP_RESETL = (1 << 20),
			QSFP_MODSELL = (1 << 21),
			QSFP_LPMODE = (1 << 22),
			QSFP_ACCESS = (1 << 23),
		}
		#endregion

		#region Constants
		private const uint I2C_BIT_RATE_KBPS = 100;
		/// <summary>
		/// 7-bit I2C addresses of the GPIO expander and of the board EEPROM on the FT4222 master
		/// bus.
		/// </summary>
		private static I2CAddr GPIO_DEVICE = I2CAddr.I2C_7bit(0x22);
		private static I2CAddr EEPROM_DEVICE = I2CAddr.I2C_7bit(0x57);

		/// <summary>
		/// Each value is the first of three consecutive one-byte registers. Byte k of a 24-bit pin
		/// value lives at base + k; for example, pins 16–23 are written at 0x86.
		/// </summary>
		private const int GPIO_READ_ADDR = 0x80;
		private const int GPIO_WRITE_ADDR = 0x84;
		private const int GPIO_CONFIG_ADDR = 0x8c;

		/// <summary>
		/// Block read from the EEPROM in ConfirmBoard.
		/// </summary>
		private const int EEPROM_SERIAL_ADDR = 0x00;
		private const int EEPROM_SERIAL_LEN = 13;

		private static readonly byte[] EMPTY_ARRAY = new byte[0];
		#endregion

		/// <summary>
		/// Cached state of the shared PWR_ON line. SetPower and ReadPower set it, and GetPower
		/// returns it for any slot.
		/// </summary>
		private bool power;

		public override string CoderType { get { return "SmartCoder"; } }


		/// <summary>
		/// The constructor is private, so this is the only way to build a SmartCoder. The instance
		/// is returned only after the base Initialize has been awaited.
		/// </summary>
		public static async Task<SmartCoder> Create(Common.USB.Device device)
		{
			var result = new SmartCoder(device);
			await result.Initialize();

			return result;
		}

		#region Constructor
		/// <summary>
		/// AssignFTDI hands this same driver object to the base as ftdi. txEnabledBySlot keeps the
		/// last TX-enable value written per slot, so a repeat call with the same value skips the
		/// bus.
		/// </summary>
		private FT4222 ft4222 = new FT4222();
		private Dictionary<ISlot, bool> txEnabledBySlot = new Dictionary<ISlot, bool>();

		//---------------------------------------------------------------------------
		private SmartCoder(Common.USB.Device device)
			: base(device)
		{
			// One slot per form factor; later code looks each one up as slotsByForm[form][0].
			AddSlot(new CoderSlot { Coder = this, Form = Optic.OpticForm.SFP });
			AddSlot(new CoderSlot { Coder = this, Form = Optic.OpticForm.XFP });
			AddSlot(new CoderSlot { Coder = this, Form = Optic.OpticForm.QSFP });
		}
		#endregion

		/// <summary>
		/// Output pins are every bit of the 24-bit range that GPIO_INPUT does not name. Worked: the
		/// inputs OR to 0x0C0F1A, so the result is 0xFFFFFF ^ 0x0C0F1A = 0xF3F0E5. That covers
		/// every GPIO_OUTPUT value plus the unnamed pins.
		/// </summary>
		private static uint GetOutputBits()
		{
			uint inputBits = 0;
			foreach (uint v in Enum.GetValues(typeof(GPIO_INPUT)))
				inputBits |= v;
			return (0x00FFFFFF ^ inputBits);
		}
		private static readonly uint OUTPUT_BITS = GetOutputBits();


		//---------------------------------------------------------------------------
		protected override void AssignFTDI()
		{
			// The base class gets the same FT4222 object that the I2C calls below use.
			ftdi = ft4222;
		}

		//---------------------------------------------------------------------------
		protected override async Task<bool> ConfirmBoard()
		{
			// The board is accepted only when these pass in order: the serial matches one of two
			// values, the chip is FT4222H mode 0, and the GPIO expander does not NACK its address.
			// Any exception, including one from Read, yields false.
			bool result = false;

			try
			{
				if (FTDISerialNumber == "FTVOP0LLA" || FTDISerialNumber == "A")  // Look for a specific ID on our boards.
				{
					using (var autoRelease = await RequestAutoRelease(false))
					{
						if (GetDeviceType() == FTDI.FT_DEVICE.FT_DEVICE_4222H_0)
						{
							ushort bytesTransferred = 0;
							FT4222.FT4222_CONTROLLER_STATUS status = 0;
							// The probe writes one zero byte with no register address. Only the
							// address NACK flag decides presence; other status bits are ignored
							// here.
							if (ft4222.I2CMaster_Write((ushort)GPIO_DEVICE.ProperAddress, new byte[1], 1, ref bytesTransferred) == FT4222.FT4222_STATUS.FT4222_OK &&
								ft4222.I2CMaster_GetStatus(ref status) == FT4222.FT4222_STATUS.FT4222_OK &&
								!status.HasFlag(FT4222.FT4222_CONTROLLER_STATUS.I2CM_ADDRESS_NACK))
							{
								var eepromdata = await Read(CommTarget.BOARD, null, EEPROM_DEVICE, EEPROM_SERIAL_ADDR, EEPROM_SERIAL_LEN, 1);
								// The bytes that ToByteArray(1, 8, 5) selects from the 13 read are
								// decoded as ASCII. Nothing else from the block is used.
								SerialNumber = Encoding.ASCII.GetString(eepromdata.ToByteArray(1, 8, 5));
								result = true;
							}
						}
					}
				}
			}
			catch (Exception) { result = false; }

			return result;
		}

		//---------------------------------------------------------------------------
		protected override async Task Connect()
		{
			await base.Connect();
			if (ftdi.IsOpen)
			{
				// The I2C master is set up at 100 kbps only if the base actually opened the
				// device. The lambda builds the error text from the returned status.
				FT4222Call(ft4222.I2CMaster_Init(I2C_BIT_RATE_KBPS), s => string.Format("Error in I2CMaster_Init (Connect): {0}", s));
				ft4222.SetSuspendOut(true);
			}
		}

		//---------------------------------------------------------------------------
		protected override async Task Disconnect()
		{
			// The FT4222 mode is torn down before the base closes the handle.
			ft4222.UnInitialize();
			await base.Disconnect();
		}

		//---------------------------------------------------------------------------
		protected override void OnDetach()
		{
			// Clearing the cache makes the next SetTxEnabled for each slot write its pin, whatever
			// value it was last given.
			txEnabledBySlot.Clear();
			base.OnDetach();
		}

		//---------------------------------------------------------------------------
		public override async Task<IEnumerable<ISlot>> DetectOptics()
		{
			List<ISlot> result = new List<ISlot>();

			if (Attached)
			{
				GPIO_INPUT modulesPresent = GPIO_INPUT.NONE;

				bool gpioReadSuccess = false;
				try
				{
					// The three presence bits span bytes 0, 1 and 2 (mask 0x040402), so this is
					// one three-byte read. If it throws, the empty list is returned.
					modulesPresent = await GetGPIOMultiple(GPIO_INPUT.SFP_SEL | GPIO_INPUT.XFP_SEL | GPIO_INPUT.QSFP_MODPRSL);
					gpioReadSuccess = true;
				}
				catch (Exception) { }

				if (gpioReadSuccess)
				{
					// A cleared bit counts as a module present in that slot.
					if (!modulesPresent.HasFlag(GPIO_INPUT.SFP_SEL))
						result.Add(slotsByForm[Optic.OpticForm.SFP][0]);

					if (!modulesPresent.HasFlag(GPIO_INPUT.XFP_SEL))
						result.Add(slotsByForm[Optic.OpticForm.XFP][0]);

					if (!modulesPresent.HasFlag(GPIO_INPUT.QSFP_MODPRSL))
						result.Add(slotsByForm[Optic.OpticForm.QSFP][0]);
				}
			}

			return result;
		}

		//---------------------------------------------------------------------------
		public override bool GetPower(ISlot slot)
		{
			// The slot is ignored because one PWR_ON line feeds all slots. The value comes from
			// the cache, not from a fresh read.
			return power;
		}

		//---------------------------------------------------------------------------
		public override async Task SetPower(ISlot slot, bool power)
		{
			await SetGPIO(GPIO_OUTPUT.PWR_ON, power);
			// The cache changes only after the pin write returns, so a throwing write leaves it as
			// it was.
			this.power = power;
		}

		//---------------------------------------------------------------------------
		protected override async Task SetPowerAllOff()
		{
			// Passing null is fine because SetPower never reads the slot.
			await SetPower(null, false);
		}

		//---------------------------------------------------------------------------
		private async Task<bool> ReadPower()
		{
			// Casting the output bit to GPIO_INPUT reads PWR_ON back through the input registers
			// at 0x80. This makes the cache follow the pin rather than the last write.
			power = await GetGPIO((GPIO_INPUT)GPIO_OUTPUT.PWR_ON);
			return power;
		}

		public override async Task SetTxEnabled(ISlot slot, bool txEnabled)
		{
			// The pin is written only when the slot has no cached value or the cached value
			// differs. QSFP and other forms throw before the cache is touched, so they are never
			// recorded.
			if (!txEnabledBySlot.ContainsKey(slot) || txEnabledBySlot[slot] != txEnabled)
			{
				switch (slot.Form)
				{
					case Optic.OpticForm.SFP:
						await SetGPIO(GPIO_OUTPUT.SFP_TXEN, txEnabled);
						break;

					case Optic.OpticForm.XFP:
						await SetGPIO(GPIO_OUTPUT.XFP_TXEN, txEnabled);
						break;

					default:
						throw new NotSupportedException();
				}
				txEnabledBySlot[slot] = txEnabled;
			}
		}

		//---------------------------------------------------------------------------
		public override async Task<RegArray> Read(CommTarget commTarget, ISlot slot, I2CAddr device, int? addr, int regCount, int bytesPerReg, bool silentFail = false)
		{
			RegArray result = RegArray.ERROR;
			byte[] address = device.ProperAddressBytes;
			// regCount is clamped to at least 1, so a request for zero registers with bytesPerReg
			// 1 still reads one byte. Failures that are not thrown end in RegArray.ERROR.
			regCount = Math.Max(1, regCount);

			try
			{
				Exception exc = null;

				if (addr != null)
				{
					ushort bytesTransferred = 0;
					// With a register given, the register pointer is written first: for a 10-bit
					// device that is the second address byte and then the register. Without one,
					// the read starts at the device's current pointer.
					var dataBytes = device.Is10Bit ? new[] { device.ProperAddressBytes[1], (byte)addr.Value } : new[] { (byte)addr.Value };
					ushort dataCount = (ushort)dataBytes.Length;

					// address[0] goes to the FT4222 as the slave address. Any remaining address
					// byte travels as data.
					FT4222Call(ft4222.I2CMaster_Write(address[0], dataBytes, dataCount, ref bytesTransferred), s => "Error during read (write address): " + s);
					if (bytesTransferred != dataCount)
					{
						exc = ReturnOrThrow(silentFail, new System.IO.IOException("Read operation failed while writing address."));
					}
					else if (!await CheckI2CStatus(silentFail))
					{
						exc = ReturnOrThrow(silentFail, new System.IO.IOException("Read operation failed while writing address (I2C status)."));
					}
				}

				// The data phase runs only if the address phase left no exception in exc.
				if (exc == null)
				{
					ushort bytesTransferred = 0;
					var data = new byte[regCount * bytesPerReg];
					FT4222Call(ft4222.I2CMaster_Read(address[0], data, (ushort)data.Length, ref bytesTransferred), s => "Error during read: " + s);


					// result is built before the checks and is replaced by ERROR below if a check
					// leaves an exception.
					result = new RegArray(bytesPerReg, data);

					if (bytesTransferred != data.Length)
					{
						exc = ReturnOrThrow(silentFail, new System.IO.IOException("Read operation failed (not all data transferred)."));
					}
					else if (!await CheckI2CStatus(silentFail, true))
					{
						exc = ReturnOrThrow(silentFail, new System.IO.IOException("Read operation failed (I2C status)."));
					}
				}

				// A kept failure is logged with the request shape only; a success logs the values
				// read.
				if (exc != null)
				{
					LogRead(commTarget, device, addr, bytesPerReg, regCount, exc);
					result = RegArray.ERROR;
				}
				else
					LogRead(commTarget, device, addr, result);
			}

			catch (Exception exc)
			{
				// Exceptions from the driver calls or from ReturnOrThrow are logged here and
				// rethrown unchanged.
				LogRead(commTarget, device, addr, bytesPerReg, regCount, exc);
				throw;
			}

			return result;
		}

		//---------------------------------------------------------------------------
		public override async Task<bool> Write(CommTarget commTarget, ISlot slot, I2CAddr device, int? addr, RegArray data, bool ignoreNack = false, bool silentFail = false)
		{
			bool result = false;
			byte[] address = device.ProperAddressBytes;

			int addrByte = addr == null ? 0 : 1;
			byte[] regData = data.ToByteArray();

			// One buffer holds, in order, the optional second address byte for a 10-bit device,
			// the optional register byte, then the data. Worked for a one-byte address array, addr
			// 0x84 and three data bytes: length 1 + 1 + 3 - 1 = 4, with the register at index 0
			// and the data at 1..3.
			byte[] writeData = new byte[address.Length + addrByte + regData.Length - 1];
			if (device.Is10Bit)
				writeData[0] = address[1];
			if (addr != null)
				writeData[address.Length - 1] = (byte)addr.Value;
			Array.Copy(regData, 0, writeData, address.Length + addrByte - 1, regData.Length);

			ushort bytesTransferred = 0;

			try
			{
				Exception exc = null;
				FT4222Call(ft4222.I2CMaster_Write(address[0], writeData, (ushort)writeData.Length, ref bytesTransferred), s => "Error during write: " + s);
				if (bytesTransferred != writeData.Length)
				{
					exc = ReturnOrThrow(silentFail, new System.IO.IOException("Write operation failed (not all data transferred)."));
				}
				else if (!ignoreNack && !await CheckI2CStatus())
				{
					exc = ReturnOrThrow(silentFail, new System.IO.IOException("Write operation failed (I2C status)."));
				}
				else if (bytesTransferred > 0)
					bytesTransferred -= (ushort)address.Length;

				// Returns true only when no exception was kept; a failure that is not thrown
				// returns false.
				if (exc != null)
				{
					LogWrite(commTarget, device, addr, data, exc);
				}
				else
				{
					LogWrite(commTarget, device, addr, data, null);
					result = true;
				}
			}
			catch (Exception exc)
			{
				LogWrite(commTarget, device, addr, data, exc);
				throw;
			}

			return result;
		}

		//---------------------------------------------------------------------------
		protected override async Task Configure()
		{
			// Do the fancy dance with SetGPIO to switch power to unpowered mode.
			await CheckGPIOConfig();
			// Order matters. CheckGPIOConfig sets directions and a known output pattern, ReadPower
			// syncs the cache with the pin, and only then are power and TX driven off.
			await ReadPower();
			await SetPower(null, false);
			// Only SFP and XFP are cleared, since QSFP throws in SetTxEnabled. With the cache
			// empty, both writes reach the pins.
			await SetTxEnabled(slotsByForm[Optic.OpticForm.SFP][0], false);
			await SetTxEnabled(slotsByForm[Optic.OpticForm.XFP][0], false);

			// This is reached only if every step above completed without throwing.
			Configured = true;
		}

		//---------------------------------------------------------------------------
		private async Task<bool> CheckI2CStatus(bool silent = false, bool ignoreDataNack = false)
		{
			// Success needs a final status of exactly idle, or, with ignoreDataNack, exactly idle
			// plus data NACK plus error. Any other combination returns false and is logged unless
			// silent.
			bool result = false;

			FT4222.FT4222_CONTROLLER_STATUS status = 0;
			// The loop polls until the bus-busy flag clears, yielding before each re-poll. A
			// status of exactly controller-busy is rewritten as bus-busy so polling continues; the
			// first pass never yields, since status starts at zero.
			do
			{
				if (status.HasFlag(FT4222.FT4222_CONTROLLER_STATUS.I2CM_BUS_BUSY))
					await Task.Yield();
				FT4222Call(ft4222.I2CMaster_GetStatus(ref status), s => "Error while checking I2C status: " + s);
				if (status == FT4222.FT4222_CONTROLLER_STATUS.I2CM_CONTROLLER_BUSY)
					status = FT4222.FT4222_CONTROLLER_STATUS.I2CM_BUS_BUSY;
			} while (status.HasFlag(FT4222.FT4222_CONTROLLER_STATUS.I2CM_BUS_BUSY));

			if (status != FT4222.FT4222_CONTROLLER_STATUS.I2CM_IDLE && !(ignoreDataNack && status == (FT4222.FT4222_CONTROLLER_STATUS.I2CM_IDLE | FT4222.FT4222_CONTROLLER_STATUS.I2CM_DATA_NACK | FT4222.FT4222_CONTROLLER_STATUS.I2CM_ERROR)))
			{
				if (!silent)
					log.Info("CheckI2CStatus returned " + status);
			}
			else
			{
				result = true;
			}

			return result;
		}

		//---------------------------------------------------------------------------
		private async Task CheckGPIOConfig()
		{
			// The config value is the input pin set: 0xFFFFFF ^ 0xF3F0E5 = 0x0C0F1A. It is sent
			// low byte first as 0x1A, 0x0F, 0x0C starting at 0x8C, so the set bits are exactly the
			// GPIO_INPUT pins.
			uint gpioConfig = (0x00FFFFFF ^ OUTPUT_BITS);
			var gpioConfigBytes = new RegArray(1, new byte[]
			{
				(byte)gpioConfig,
				(byte)(gpioConfig >> 8),
				(byte)(gpioConfig >> 16),
			});

			await Write(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_CONFIG_ADDR, gpioConfigBytes);

			// NOTE: Since an address is given to a GPIO write, write-then-read will not function properly for that chip. So, we do one manually.
			// PWR_ON is added back only if the pin currently reads high, so power keeps its state.
			uint gpioWrite = (uint)(GPIO_OUTPUT.SFP_TXEN | GPIO_OUTPUT.XFP_TXEN);  // PWR off
			// Worked: the two TXEN bits give 0x002004, and with power high the value becomes
			// 0x002084, sent as 0x84, 0x20, 0x00. Every other output pin is written low by this
			// three-byte write.
			if (await GetGPIO((GPIO_INPUT)GPIO_OUTPUT.PWR_ON))
				gpioWrite |= (uint)GPIO_OUTPUT.PWR_ON;

			var gpioWriteBytes = new RegArray(1, new byte[]
			{
				(byte)gpioWrite,
				(byte)(gpioWrite >> 8),
				(byte)(gpioWrite >> 16),
			});
			await Write(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_WRITE_ADDR, gpioWriteBytes);
		}

		//---------------------------------------------------------------------------
		private async Task SetGPIO(GPIO_OUTPUT mask, bool value)
		{
			await SetGPIOMultiple((uint)mask, value);
		}

		//---------------------------------------------------------------------------
		private async Task SetGPIOMultiple(uint mask, bool value)
		{
			await SetGPIOMultiple(mask, value, 10);
		}

		//---------------------------------------------------------------------------
		private async Task SetGPIOMultiple(uint mask, bool value, int maxTries)
		{
			// The connection is opened for this call if needed, and closed in finally only when it
			// was opened here.
			bool wasConnected = Connected;
			if (!Connected)
				await Connect();

			try
			{
				// 	Only read and preserve GPIOs related to the requested operation. The ISA8 device has such an infuriating design in so many ways...
				uint gpioReadPreserve = 0x00;
				// A byte is read back only when the mask covers part of it. A byte the mask fully
				// covers or does not touch is not read and counts as zero in gpioBefore. For
				// example, PWR_ON (0x80) reads byte 0 only.
				if ((mask & 0xFF) > 0x00 && (mask & 0xFF) < 0xFF)  gpioReadPreserve |= 0xFF;
				if ((mask & 0xFF00) > 0x00 && (mask & 0xFF00) < 0xFF00) gpioReadPreserve |= 0xFF00;
				if ((mask & 0xFF0000) > 0x00 && (mask & 0xFF0000) < 0xFF0000) gpioReadPreserve |= 0xFF0000;

				uint gpioBefore = 0;
				if (gpioReadPreserve != 0x00)
					gpioBefore = await GetGPIOMultiple(gpioReadPreserve);

				// Setting ORs the mask into gpioBefore, and clearing ANDs with ~mask. Worked:
				// gpioBefore 0x25 cleared by 0x04 gives 0x21, so only write0 is true.
				uint newGPIO = (gpioBefore & (value ? 0x00FFFFFF : ~mask)) | (value ? mask : 0);

				// A byte is written only when its new value differs from gpioBefore, so a read pin
				// already in the wanted state causes no write.
				bool write0 = ((gpioBefore ^ newGPIO) & 0xFF) > 0;
				bool write1 = ((gpioBefore ^ newGPIO) & 0xFF00) > 0;
				bool write2 = ((gpioBefore ^ newGPIO) & 0xFF0000) > 0;

				// Writes go to consecutive registers, so bytes 0 and 2 together force a three-byte
				// write from 0x84. That write also carries byte 1 from newGPIO.
				if (write0 && write2)
				{
					await Write(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_WRITE_ADDR, new RegArray(1, new byte[]
					{
						(byte)newGPIO,
						(byte)(newGPIO >> 8),
						(byte)(newGPIO >> 16),
					}));
				}
				else if (write0 && write1)
				{
					await Write(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_WRITE_ADDR, new RegArray(1, new byte[]
					{
						(byte)newGPIO,
						(byte)(newGPIO >> 8),
					}));
				}
				else if (write1 && write2)
				{
					await Write(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_WRITE_ADDR + 1, new RegArray(1, new byte[]
					{
						(byte)(newGPIO >> 8),
						(byte)(newGPIO >> 16),
					}));
				}
				else if (write0)
				{
					await Write(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_WRITE_ADDR, new RegArray(1, new byte[]
					{
						(byte)newGPIO,
					}));
				}
				else if (write1)
				{
					await Write(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_WRITE_ADDR + 1, new RegArray(1, new byte[]
					{
						(byte)(newGPIO >> 8),
					}));
				}
				else if (write2)
				{
					await Write(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_WRITE_ADDR + 2, new RegArray(1, new byte[]
					{
						(byte)(newGPIO >> 16),
					}));
				}
			}
			finally
			{
				if (!wasConnected)
					await Disconnect();
			}
		}

		//---------------------------------------------------------------------------
		private async Task<bool> GetGPIO(GPIO_INPUT bit)
		{
			return await GetGPIO((uint)bit);
		}

		//---------------------------------------------------------------------------
		protected async Task<bool> GetGPIO(uint bit)
		{
			// True only when every bit of the mask reads high. For example, mask 0x82 with only
			// 0x80 set returns false.
			return (await GetGPIOMultiple(bit) == bit);
		}

		//---------------------------------------------------------------------------
		private async Task<GPIO_INPUT> GetGPIOMultiple(GPIO_INPUT mask)
		{
			return (GPIO_INPUT)await GetGPIOMultiple((uint)mask);
		}

		//---------------------------------------------------------------------------
		private async Task<uint> GetGPIOMultiple(uint mask)
		{
			uint value = 0;

			// The smallest contiguous run of registers covering the touched bytes is read,
			// starting at 0x80 plus the first touched byte. Each byte is put back at its 24-bit
			// position: mask 0x0C0000 reads one byte from 0x82 and shifts it left 16. A mask of 0
			// reads nothing.
			bool read0 = ((mask & 0xFF) != 0);
			bool read1 = ((mask & 0xFF00) != 0);
			bool read2 = ((mask & 0xFF0000) != 0);

			if (read0 && read2)
			{
				var regs = await Read(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_READ_ADDR, 3, 1);
				byte[] regBytes = regs.ToByteArray(1);
				value = (uint)(regBytes[0] | (regBytes[1] << 8) | (regBytes[2] << 16));  // GPIO2 lowest
			}
			else if (read0 && read1)
			{
				var regs = await Read(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_READ_ADDR, 2, 1);
				byte[] regBytes = regs.ToByteArray(1);
				value = (uint)(regBytes[0] | (regBytes[1] << 8));
			}
			else if (read1 && read2)
			{
				var regs = await Read(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_READ_ADDR + 1, 2, 1);
				byte[] regBytes = regs.ToByteArray(1);
				value = (uint)(regBytes[0] << 8| (regBytes[1] << 16));
			}
			else if (read0)
			{
				var regs = await Read(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_READ_ADDR, 1, 1);
				byte[] regBytes = regs.ToByteArray(1);
				value = regBytes[0];
			}
			else if (read1)
			{
				var regs = await Read(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_READ_ADDR + 1, 1, 1);
				byte[] regBytes = regs.ToByteArray(1);
				value = (uint)regBytes[0] << 8;
			}
			else if (read2)
			{
				var regs = await Read(CommTarget.BOARD_GPIO, null, GPIO_DEVICE, GPIO_READ_ADDR + 2, 1, 1);
				byte[] regBytes = regs.ToByteArray(1);
				value = (uint)regBytes[0] << 16;
			}
			// Bits outside the mask are cleared, so the caller gets only the pins it asked for.
			return (value & mask);
		}
	}
}
