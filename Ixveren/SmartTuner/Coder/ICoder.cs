/*
 * Contract for a coder device that is requested and released, detects optics in its slots,
 * switches slot power and transmit, and reads or writes registers of an I2C device through a
 * communication target.
 */
using System.Collections.Generic;
using System.Threading.Tasks;   // Requires .Net 4.0

using Ixveren.Common;
using Ixveren.SmartTuner.Optic;

namespace Ixveren.SmartTuner.Coder
{
	public interface ICoder
	{
		string CoderType { get; }

		// Information related to the Coder
		string SerialNumber { get; }

		string InstanceID { get; }

		bool Attached { get; set; }				// true if a slot is attached to power

		bool Connected { get; }

		Task Request();

		Task<CoderBase.AutoRelease> RequestAutoRelease();

		void Release();

		Task<IEnumerable<ISlot>> DetectOptics();

		/// <summary>
		/// GetPower answers at once, while SetPower and TryForcePowerOff are awaited.
		/// </summary>
		bool GetPower(ISlot slot);

		Task SetPower(ISlot slot, bool power);

		Task TryForcePowerOff();

		Task SetTxEnabled(ISlot slot, bool enabled);

		Task<RegArray> Read(CommTarget commTarget, ISlot slot, Common.I2CAddr device, int? addr, int regCount, int bytesPerReg, bool silentFail = false);

		//return true if write succeeded
		Task<bool> Write(CommTarget commTarget, ISlot slot, Common.I2CAddr device, int? addr, RegArray data, bool ignoreNack = false, bool silentFail = false);

		/// <summary>
		/// msTimeout bounds the wait, in milliseconds; the returned bool carries the result.
		/// </summary>
		Task<bool> AckPoll(CommTarget commTarget, ISlot slot, Common.I2CAddr device, int msTimeout);

		Task SetStatus(CoderStatus status);
	}
}
