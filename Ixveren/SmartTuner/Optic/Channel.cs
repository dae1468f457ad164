using Ixveren.Common;

namespace Ixveren.SmartTuner.Optic
{
    /// <summary>
    /// One channel of a module's grid: the module's own channel number and its frequency.
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// Stands for a number outside the grid; its frequency is 0, so it has no wavelength or
        /// ITU name.
        /// </summary>
        public static readonly Channel INVALID_CHANNEL = new Channel(0, 0);

        /// <summary>
        /// The number the module uses for this channel; 1 is the grid's first frequency.
        /// </summary>
        public int InternalNumber { get; private set; }

        public double FrequencyTHz { get; private set; }

        public double WavelengthNM { get { return Units.FrequencyTHzToWavelengthNM(FrequencyTHz); } }

        public string ITUChannel { get { return Units.FrequencyTHzToITUChannel(FrequencyTHz); } }

        public Channel(int internalNumber, double frequencyTHz)
        {
            InternalNumber = internalNumber;
            FrequencyTHz = frequencyTHz;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}, {2:0.00##} THz)", InternalNumber, ITUChannel, FrequencyTHz);
        }
    }
}
