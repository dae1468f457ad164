using System.Threading.Tasks;   // Requires .Net 4.0

namespace Ixveren.SmartTuner.Optic
{
	public enum OpticForm
	{
		SFP,
		XFP,
		QSFP,          // QSFP-MSA (i.e. QSFP28)
		QSFPDD,        // QSFP Double Density (i.e. QSFP28-DD)
		CFP,
		CFP2,
		CFP4,
	}

	public interface IOptic
	{
		OpticForm Form { get; }

		string SerialNumber { get; }

		string PartNumber { get; }

		string VendorName { get; }

		ChannelGrid TunableChannelGrid { get; }

		Channel TunableChannel { get; }

		bool IsTunable { get; }

		/// <summary>
		/// Open leaves the module powered; Close powers it down unless leavePowered is true.
		/// </summary>
		Task Open(Coder.ISlot slot);									// leave optic powered up, under control.
		Task Close(bool leavePowered = false);			// if leavePowered is true, don't power down the optic.

		Task ReadOpticInfo();
		Task<string> ReadSerialNumber();
		Task<string> ReadPartNumber();
		Task<string> ReadVendorName();

		Task<ChannelGrid> ReadChannelGrid();
		Task<int> ReadTunableChannel();

		/// <summary>
		/// TuneChannel starts the change; WaitOpticTuned waits until the module reports that
		/// channel.
		/// </summary>
		Task TuneChannel(int channel);
		Task WaitOpticTuned(int channel);
	}
}
