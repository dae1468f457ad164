using System;

namespace Ixveren.SmartTuner.Optic
{
    /// <summary>
    /// The channels a tunable module offers: from the first to the last frequency in steps of the
    /// spacing, numbered from 1 as the module numbers them.
    /// </summary>
    public class ChannelGrid
    {
        public double FirstFrequencyTHz { get; private set; }

        public double SpacingGHz { get; private set; }

        public int ChannelCount { get; private set; }

        public ChannelGrid(double firstFrequencyTHz, double lastFrequencyTHz, double spacingGHz)
        {
            FirstFrequencyTHz = firstFrequencyTHz;
            SpacingGHz = spacingGHz;
            // A grid without a spacing holds the first frequency alone.
            ChannelCount = spacingGHz > 0 ? (int)Math.Round((lastFrequencyTHz - firstFrequencyTHz) * 1000 / spacingGHz) + 1 : 1;
        }

        public Channel First { get { return GetChannel(1); } }

        public Channel Last { get { return GetChannel(ChannelCount); } }

        /// <summary>
        /// The channel with the module's number, or Channel.INVALID_CHANNEL outside the grid.
        /// </summary>
        public Channel GetChannel(int internalNumber)
        {
            if (internalNumber < 1 || internalNumber > ChannelCount)
                return Channel.INVALID_CHANNEL;
            // Rounded to 1 MHz so that sums of spacings print and compare as whole grid values.
            return new Channel(internalNumber, Math.Round(FirstFrequencyTHz + (internalNumber - 1) * SpacingGHz / 1000, 6));
        }
    }
}
