/*
 * Checks how ChannelGrid numbers channels: channel 1 at the first frequency, one number per
 * spacing step, and INVALID_CHANNEL for numbers outside.
 */
using Ixveren.SmartTuner.Optic;
using Xunit;

namespace Ixveren.Tests
{
    /// <summary>
    /// The channels the Tuner page offers, as ITU name, wavelength and frequency.
    /// </summary>
    public class ChannelGridTests
    {
        /// <summary>
        /// (196.1 − 191.5) THz / 50 GHz = 92 steps, so channels 1 to 93.
        /// </summary>
        private readonly ChannelGrid grid = new ChannelGrid(191.5, 196.1, 50);

        [Fact]
        public void GridRunsFromFirstToLastFrequencyInSpacingSteps()
        {
            Assert.Equal(50, grid.SpacingGHz);
            Assert.Equal(1, grid.First.InternalNumber);
            Assert.Equal(191.5, grid.First.FrequencyTHz);
            Assert.Equal(93, grid.Last.InternalNumber);
            Assert.Equal(196.1, grid.Last.FrequencyTHz);
        }

        [Fact]
        public void ChannelNumberGivesItuNameWavelengthAndFrequency()
        {
            var channel = grid.GetChannel(32);
            // Channel 32 is 191.5 + 31 × 0.05 = 193.05 THz, about 1552.93 nm; the names follow the
            // frequency digits, "D305" at 193.05 and "D31" at 193.10 for channel 33.
            Assert.Equal(193.05, channel.FrequencyTHz);
            Assert.Equal("D305", channel.ITUChannel);
            Assert.Equal(1552.93, channel.WavelengthNM, 2);
            Assert.Equal("D31", grid.GetChannel(33).ITUChannel);
        }

        [Fact]
        public void NumbersOutsideTheGridAreInvalid()
        {
            // 0 and 94 lie just outside 1..93 and both give the one shared INVALID_CHANNEL object.
            Assert.Same(Channel.INVALID_CHANNEL, grid.GetChannel(0));
            Assert.Same(Channel.INVALID_CHANNEL, grid.GetChannel(94));
            Assert.Equal("", Channel.INVALID_CHANNEL.ITUChannel);
        }
    }
}
