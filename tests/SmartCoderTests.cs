/*
 * Runs the shared board jobs on the SmartCoder, whose bench line has an FTDI USB serial and a
 * separate reported serial, and checks that a board with another FTDI serial is not taken as a
 * coder.
 */
using System.Linq;
using System.Threading.Tasks;
using Ixveren.SmartTuner.Coder;
using Xunit;

namespace Ixveren.Tests
{
    /// <summary>
    /// The jobs on a SmartCoder (FTDI FT4222H): found by its FTDI serial number, named by the
    /// serial in its EEPROM.
    /// </summary>
    public class SmartCoderTests : BoardJobs
    {
        public SmartCoderTests(Bench bench) : base(bench) { }

        protected override string CoderType => "SmartCoder";
        protected override string UsbSerial => "FTVOP0LL";
        protected override string BoardLine => "board SmartCoder FTVOP0LL 12345\n";
        protected override string BoardSerial => "12345";
        protected override string StartSerial => "54321";
        /// <summary>
        /// The second board reuses the start board's line, so its coder reports StartSerial.
        /// </summary>
        protected override string SecondBoardLine => "board SmartCoder - 54321\n";
        protected override string SecondBoardSerial => StartSerial;

        [Fact]
        public async Task ABoardWithAnotherFtdiSerialIsNoCoder()
        {
            // The SmartCoder2 attach shows the new bench file has been scanned; the second of
            // waiting after it gives a SmartCoder time to appear before asserting none did.
            var attached = bench.NextCoderEvent(true, "S2-0002");
            bench.Plug("board SmartCoder OTHER0LL 99999\nboard SmartCoder2 S2-0002\n");
            await attached;
            await Task.Delay(1000);
            Assert.DoesNotContain(CoderController.Instance.GetAttachedCoders(), c => c.CoderType == CoderType);
        }
    }
}
