/*
 * Runs the shared board jobs on the SmartCoder+ and adds a 64-byte write and read-back at the
 * board's own GPIO target.
 */
using System.Linq;
using System.Threading.Tasks;
using Ixveren.Common;
using Ixveren.SmartTuner.Coder;
using Xunit;

namespace Ixveren.Tests
{
    /// <summary>
    /// The jobs on a SmartCoder+ (HID, chunked command reports).
    /// </summary>
    public class SmartCoderPlusTests : BoardJobs
    {
        public SmartCoderPlusTests(Bench bench) : base(bench) { }

        protected override string CoderType => "SmartCoder+";
        protected override string UsbSerial => "SP-0001";
        protected override string BoardLine => "board SmartCoderPlus SP-0001\n";
        protected override string StartSerial => "SP-START";

        [Fact]
        public async Task TransfersLongerThanAPageGoToEachPagesAddress()
        {
            var attached = bench.NextCoderEvent(true, BoardSerial);
            bench.Plug(BoardLine);
            var coder = (await attached).Coder;
            var data = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
            // An 8-bit I2C address with no slot passed, so both transfers go to the board itself
            // rather than to a module.
            var boardControl = I2CAddr.I2C_8bit(0xC0);
            // RequestAutoRelease holds the board for both transfers and releases it when the using
            // block ends, even if an assert throws.
            using (await coder.RequestAutoRelease())
            {
                Assert.True(await coder.Write(CommTarget.BOARD_GPIO, null, boardControl, 0, new RegArray(1, data)));
                // Reading back bytes 0 to 63 in order shows each page of the write reached its own
                // address.
                Assert.Equal(data, (await coder.Read(CommTarget.BOARD_GPIO, null, boardControl, 0, 64, 1)).ToByteArray());
            }
        }
    }
}
