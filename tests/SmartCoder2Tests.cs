/*
 * Runs the shared board jobs on the SmartCoder² and adds module cases tested on this board only:
 * modules without a grid, a single insertion event after detection is restarted while the board is
 * held, and a tune to a channel past the grid.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixveren.SmartTuner.Coder;
using Ixveren.SmartTuner.Optic;
using Xunit;

namespace Ixveren.Tests
{
    /// <summary>
    /// The jobs on a SmartCoder² (HID), and the module rules that take no other path on other
    /// boards.
    /// </summary>
    public class SmartCoder2Tests : BoardJobs
    {
        public SmartCoder2Tests(Bench bench) : base(bench) { }

        protected override string CoderType => "SmartCoder²";
        protected override string UsbSerial => "S2-0001";
        protected override string BoardLine => "board SmartCoder2 S2-0001\n";
        protected override string StartSerial => "S2-START";

        [Fact]
        public async Task ModulesWithoutAGridReadAsNotTunable()
        {
            foreach (var form in new[] { OpticForm.SFP, OpticForm.XFP })
            {
                // Modules plugged with the fixed flag have no grid: they read as not tunable, with
                // a null grid.
                var e = await Insert(form, form == OpticForm.SFP ? Sfp("fixed", false) : Xfp("fixed", false));
                var optic = await Bench.ReadOptic(e.Slot);
                Assert.Equal($"{UsbSerial}-fixed", optic.SerialNumber);
                Assert.False(optic.IsTunable);
                Assert.Null(optic.TunableChannelGrid);
            }
        }

        [Fact]
        public async Task DetectionSwitchedOffAndOnRaisesAnInsertionOnce()
        {
            var attached = bench.NextCoderEvent(true, BoardSerial);
            bench.Plug(BoardLine);
            var coder = (await attached).Coder;
            // Detection is switched off and on again before the module is plugged.
            CoderController.Instance.DetectOptics = false;
            CoderController.Instance.DetectOptics = true;

            int count = 0;
            // Interlocked, because the event may be raised on another thread than the test's.
            CoderController.OpticDetectionEventHandler counter = (s, e) => Interlocked.Increment(ref count);
            CoderController.Instance.OpticInserted += counter;
            try
            {
                // Each pass waits for the board while it is held, as it is while a module is read.
                await coder.Request();
                // Plugged while the board is held, so detection can only read the slot after
                // Release.
                bench.Plug(BoardLine + Sfp("once"));
                await Task.Delay(1000);
                coder.Release();
                await Bench.WaitUntil(() => count > 0, "insertion");
                // An extra second lets any duplicate insertion arrive before the count is checked.
                await Task.Delay(1000);
            }
            finally
            {
                CoderController.Instance.OpticInserted -= counter;
            }
            Assert.Equal(1, count);
        }

        [Fact]
        public async Task AChannelOutsideTheGridFailsAndLeavesTheChannel()
        {
            foreach (var form in new[] { OpticForm.SFP, OpticForm.XFP })
            {
                var e = await Insert(form, form == OpticForm.SFP ? Sfp("bad") : Xfp("bad"));
                var optic = await Bench.ReadOptic(e.Slot);
                // Channel 94 at 196.15 THz is one step past the last channel 93 at 196.1; the tune
                // must throw, and a fresh read shows the module still on channel 1.
                await Assert.ThrowsAsync<OpticBase.OpticTuningFailedException>(() => Bench.Tune(optic, e.Slot, new Channel(94, 196.15)));
                Assert.Equal(1, (await Bench.ReadOptic(e.Slot)).TunableChannel.InternalNumber);
            }
        }
    }
}
