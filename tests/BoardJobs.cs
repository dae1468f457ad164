/*
 * Shared test bodies that run once per board kind: each subclass supplies the board's type,
 * serials and bench line, and inherits every Fact here. Tests plug lines through the Bench
 * fixture, wait on controller events subscribed before the Plug, then read or tune modules through
 * Bench.ReadOptic and Bench.Tune and check what the coder and module report. Module lines are
 * built from the board's USB serial and a word for each test, so no two tests share a module whose
 * channel the bench remembers. DisposeAsync turns TX off and unplugs everything after each test,
 * so the next one starts from an empty bench whatever this one left behind.
 */
using System.Threading.Tasks;
using Ixveren.SmartTuner.Coder;
using Ixveren.SmartTuner.Optic;
using Xunit;

namespace Ixveren.Tests
{
    /// <summary>
    /// The jobs on one kind of board of the bench (finding it, reading, tuning, TX and power off),
    /// through CoderController and OpticController as MainController uses them. Each module a test plugs has a serial of its
    /// own, since the bench keeps a module's channel for the whole run.
    /// </summary>
    [Collection("Bench")]
    public abstract class BoardJobs : IAsyncLifetime
    {
        /// <summary>
        /// The single fixture from the "Bench" collection, shared by every subclass and test.
        /// </summary>
        protected readonly Bench bench;

        protected BoardJobs(Bench bench)
        {
            this.bench = bench;
        }

        protected abstract string CoderType { get; }

        /// <summary>
        /// The board's USB serial number in the bench file.
        /// </summary>
        protected abstract string UsbSerial { get; }

        /// <summary>
        /// Must end with a newline, since module lines are appended straight after it.
        /// </summary>
        protected abstract string BoardLine { get; }

        /// <summary>
        /// The serial numbers the coder reports for this board and for the one plugged in at start.
        /// </summary>
        protected virtual string BoardSerial => UsbSerial;

        /// <summary>
        /// Compared with the coders found when the fixture started, e.g. "S2-START" from
        /// Bench.StartBoards.
        /// </summary>
        protected abstract string StartSerial { get; }

        /// <summary>
        /// A second board of the kind, and the serial number its coder reports.
        /// </summary>
        protected virtual string SecondBoardLine => BoardLine.Replace(UsbSerial, UsbSerial + "-2");

        /// <summary>
        /// By default the USB serial with "-2" appended, matching the default second board line:
        /// S2-0001 gives S2-0001-2.
        /// </summary>
        protected virtual string SecondBoardSerial => UsbSerial + "-2";

        protected string Sfp(string test, bool tunable = true) => Module("SFP", test, tunable);

        protected string Xfp(string test, bool tunable = true) => Module("XFP", test, tunable);

        /// <summary>
        /// Builds one module line, e.g. Sfp("read") on S2-0001 gives "SFP S2-0001-read PN-SFP-read
        /// VendorSFP tunable"; AssertModule checks these same serial, part number and vendor
        /// fields.
        /// </summary>
        private string Module(string form, string test, bool tunable) =>
            $"{form} {UsbSerial}-{test} PN-{form}-{test} Vendor{form} {(tunable ? "tunable" : "fixed")}\n";

        protected async Task<CoderController.OpticDetectionEventArgs> Insert(OpticForm form, string modules)
        {
            // Subscribed before Plug so the insertion cannot slip past; the board line is always
            // written first, so the board stays plugged while the modules change.
            var inserted = bench.NextOpticEvent(true, form);
            bench.Plug(BoardLine + modules);
            return await inserted;
        }

        protected void AssertModule(IOptic optic, string form, string test, int channel)
        {
            Assert.Equal($"{UsbSerial}-{test}", optic.SerialNumber);
            Assert.Equal($"PN-{form}-{test}", optic.PartNumber);
            Assert.Equal($"Vendor{form}", optic.VendorName);
            Assert.True(optic.IsTunable);
            // Every tunable module is expected on a 191.5–196.1 THz grid at 50 GHz, and a module
            // never tuned reads as channel 1.
            Assert.Equal(191.5, optic.TunableChannelGrid.First.FrequencyTHz);
            Assert.Equal(196.1, optic.TunableChannelGrid.Last.FrequencyTHz);
            Assert.Equal(50, optic.TunableChannelGrid.SpacingGHz);
            Assert.Equal(channel, optic.TunableChannel.InternalNumber);
        }

        public Task InitializeAsync() => Task.FromResult(0);

        public async Task DisposeAsync()
        {
            // TX is switched off before pulling, so the next test starts with TX disabled.
            CoderController.Instance.TxEnabled = false;
            await bench.PullAll();
        }

        [Fact]
        public async Task FoundAtStartAndWhenPluggedInOrPulledOut()
        {
            // The start board of this kind must be among those found when the fixture initialized
            // the controller.
            Assert.Contains(bench.FoundAtStart, c => c.CoderType == CoderType && c.SerialNumber == StartSerial);

            // Both waits are set up before the Plug that causes them.
            var attached = bench.NextCoderEvent(true, BoardSerial);
            var inserted = bench.NextOpticEvent(true, OpticForm.SFP);
            bench.Plug(BoardLine + Sfp("found"));
            Assert.Equal(CoderType, (await attached).Coder.CoderType);
            await inserted;

            var removed = bench.NextOpticEvent(false, OpticForm.SFP);
            var detached = bench.NextCoderEvent(false, BoardSerial);
            // Pulling everything must raise both the module's removal and the board's detach, and
            // leave no coder attached.
            bench.Plug("");
            await removed;
            Assert.Empty((await detached).AttachedCoders);

            attached = bench.NextCoderEvent(true, BoardSerial);
            bench.Plug(BoardLine);
            // The coder from the repeated attach is one the controller now lists.
            Assert.Contains((await attached).Coder, CoderController.Instance.GetAttachedCoders());
        }

        [Fact]
        public async Task ReadsTheInsertedSfpThenTheXfpThatReplacesIt()
        {
            var sfpEvent = await Insert(OpticForm.SFP, Sfp("read"));
            // Only the one SFP slot is filled.
            Assert.Single(sfpEvent.FilledSlots);
            AssertModule(await Bench.ReadOptic(sfpEvent.Slot), "SFP", "read", 1);

            // Writing the XFP in place of the SFP removes the SFP; the removal wait is set up
            // before that write.
            var removed = bench.NextOpticEvent(false, OpticForm.SFP);
            var xfpEvent = await Insert(OpticForm.XFP, Xfp("read"));
            Assert.DoesNotContain((await removed).FilledSlots, s => s.Form == OpticForm.SFP);
            AssertModule(await Bench.ReadOptic(xfpEvent.Slot), "XFP", "read", 1);
        }

        [Fact]
        public async Task TwoModulesFillSeveralSlots()
        {
            var e = await Insert(OpticForm.XFP, Sfp("two") + Xfp("two"));
            // With an SFP line and an XFP line on one board, the insertion event reports more than
            // one filled slot.
            Assert.True(e.FilledSlots.Count > 1);
        }

        [Fact]
        public async Task ReadsTheModuleInTheSecondOfTwoBoards()
        {
            // Both boards are plugged with the module line after the second, and the event's slot
            // must belong to the second board.
            var e = await Insert(OpticForm.SFP, SecondBoardLine + Sfp("second"));
            Assert.Equal(SecondBoardSerial, e.Slot.Coder.SerialNumber);
            AssertModule(await Bench.ReadOptic(e.Slot), "SFP", "second", 1);
        }

        [Fact]
        public async Task AModulePulledBeforeItIsReadFailsAndLeavesTheBoardFree()
        {
            var e = await Insert(OpticForm.SFP, Sfp("pulled"));
            var removed = bench.NextOpticEvent(false, OpticForm.SFP);
            // Writing the board line alone unplugs the module before it is read.
            bench.Plug(BoardLine);
            await removed;
            // Reading the emptied slot times out; the same module plugged back in then reads
            // normally, showing the failed read left the board usable.
            await Assert.ThrowsAsync<OpticBase.OpticTimeoutException>(() => Bench.ReadOptic(e.Slot));
            AssertModule(await Bench.ReadOptic((await Insert(OpticForm.SFP, Sfp("pulled"))).Slot), "SFP", "pulled", 1);
        }

        [Fact]
        public async Task TunedSfpAndXfpKeepTheChannelThroughAPowerCycle()
        {
            // Both forms go through the same steps on their own modules; "tuned" serials keep
            // channel 42 for the rest of the run.
            foreach (var form in new[] { OpticForm.SFP, OpticForm.XFP })
            {
                var e = await Insert(form, form == OpticForm.SFP ? Sfp("tuned") : Xfp("tuned"));
                var optic = await Bench.ReadOptic(e.Slot);
                await Bench.Tune(optic, e.Slot, optic.TunableChannelGrid.GetChannel(42));
                Assert.Equal(42, optic.TunableChannel.InternalNumber);
                // Channel 42 is 191.5 + 41 × 0.05 = 193.55 THz, named "D355".
                Assert.Equal("D355", optic.TunableChannel.ITUChannel);
                // A fresh read after Tune has closed the module still finds channel 42.
                Assert.Equal(42, (await Bench.ReadOptic(e.Slot)).TunableChannel.InternalNumber);
            }
        }

        [Fact]
        public async Task EnableTxSwitchesTheSlotsTxAndPowerOnAndOff()
        {
            await Insert(OpticForm.SFP, Sfp("tx"));
            // POWER | SFP_TX = 3: both power and SFP TX must come on, then both must clear.
            const int on = Bench.POWER | Bench.SFP_TX;
            CoderController.Instance.TxEnabled = true;
            await Bench.WaitUntil(() => (bench.Lines(UsbSerial) & on) == on, "TX and power on");
            CoderController.Instance.TxEnabled = false;
            await Bench.WaitUntil(() => (bench.Lines(UsbSerial) & on) == 0, "TX and power off");
        }

        [Fact]
        public async Task AllPowerOffPowersTheBoardOff()
        {
            var e = await Insert(OpticForm.SFP, Sfp("off"));
            var optic = OpticController.Instance.CreateOptic(e.Slot.Form);
            await optic.Open(e.Slot);
            // Closing with leavePowered keeps the board's power line on, as the next assert
            // checks.
            await optic.Close(leavePowered: true);
            Assert.Equal(Bench.POWER, bench.Lines(UsbSerial) & Bench.POWER);

            // AllPowerOff clears that line, and the module still reads afterwards, on its
            // untouched channel 1.
            await CoderController.Instance.AllPowerOff();
            Assert.Equal(0, bench.Lines(UsbSerial) & Bench.POWER);
            AssertModule(await Bench.ReadOptic(e.Slot), "SFP", "off", 1);
        }
    }
}
