/*
 * Shared xUnit fixture that drives the bench through a per-run temporary file of board and module
 * lines. It starts CoderController once with three boards plugged, records what was found, then
 * empties the file so each test starts bare. Tests plug hardware with Plug and wait on the
 * controller's attach, detach, insertion and removal events through NextCoderEvent and
 * NextOpticEvent, which must be called before the Plug they wait for. ReadOptic and Tune repeat
 * the controller-level sequences the tests need, and WaitUntil and Within turn hangs into
 * TimeoutExceptions. Parallel tests are off for the assembly, since every test shares the one
 * controller and bench file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ixveren.SmartTuner.Coder;
using Ixveren.SmartTuner.Optic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixveren.Tests
{
    /// <summary>
    /// Every class marked with the "Bench" collection gets this single Bench instance, so the
    /// controller is initialized once for the whole run.
    /// </summary>
    [CollectionDefinition("Bench")]
    public class BenchCollection : ICollectionFixture<Bench> { }

    /// <summary>
    /// The program's start on the bench stand-in (stubs/bench): one board of each kind is plugged
    /// in when CoderController initializes, as MainController.Initialize starts it; then they are
    /// pulled, and each test plugs what it needs by rewriting the bench file.
    /// </summary>
    public class Bench
    {
        /// <summary>
        /// Native bench call wrapped by Lines.
        /// </summary>
        [DllImport("bench")]
        private static extern int bench_board_lines(string serial);

        /// <summary>
        /// Bit flags in the value Lines returns; a test masks with them, e.g. POWER | SFP_TX = 3
        /// means power and SFP TX both on.
        /// </summary>
        public const int POWER = 1, SFP_TX = 2, XFP_TX = 4;

        /// <summary>
        /// Each line is "board", a kind and a USB serial; the SmartCoder line adds a third field,
        /// which SmartCoderTests expects back as that coder's serial number.
        /// </summary>
        public static readonly string StartBoards =
            "board SmartCoder2 S2-START\nboard SmartCoderPlus SP-START\nboard SmartCoder - 54321\n";

        /// <summary>
        /// A fresh GUID in the name gives each run its own bench file in the temp folder.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "bench-" + Guid.NewGuid().ToString("N") + ".txt");

        public List<ICoder> FoundAtStart { get; }

        public Bench()
        {
            // The file holds the start boards before Initialize runs, so FoundAtStart can list
            // them right after it.
            Plug(StartBoards);
            // BENCH_FILE is pointed at this run's file before the controller starts.
            Environment.SetEnvironmentVariable("BENCH_FILE", path);
            CoderController.Instance.Initialize().Wait();
            // Copied to a list now, since PullAll below detaches all of these boards.
            FoundAtStart = CoderController.Instance.GetAttachedCoders().ToList();
            // Detection is switched on only after the start snapshot; Tune turns it off and back
            // on around its own work.
            CoderController.Instance.DetectOptics = true;
            // Wait() blocks because a constructor cannot await; after this every test begins with
            // no coder attached.
            PullAll().Wait();
        }

        /// <summary>
        /// Writes the text beside the bench file and renames it over the file, so the bench never
        /// reads a half-written file.
        /// </summary>
        public void Plug(string benchText)
        {
            // File.Replace needs an existing target, so the first write, when no bench file exists
            // yet, moves the new file into place instead.
            File.WriteAllText(path + ".new", benchText);
            if (File.Exists(path))
                File.Replace(path + ".new", path, null);
            else
                File.Move(path + ".new", path);
        }

        public async Task PullAll()
        {
            // Empty text means nothing plugged; the wait lasts until the controller lists no
            // coder, or times out after about 10 s.
            Plug("");
            await WaitUntil(() => !CoderController.Instance.GetAttachedCoders().Any(), "all coders detached");
        }

        /// <summary>
        /// The board's power and TX lines as the bench sees them, or -1 when it is not plugged in.
        /// </summary>
        public int Lines(string usbSerial) => bench_board_lines(usbSerial);

        public static async Task WaitUntil(Func<bool> condition, string what, int msTimeout = 10000)
        {
            // Polls every 50 ms; with the default 10000 ms the check runs at ms = 0, 50, …, 10050
            // and throws after that last failed check.
            for (int ms = 0; !condition(); ms += 50)
            {
                if (ms > msTimeout)
                    throw new TimeoutException("Waited in vain for " + what);
                await Task.Delay(50);
            }
        }

        public static async Task<T> Within<T>(Task<T> task, string what, int msTimeout = 10000)
        {
            // The delay wins only if the task is still unfinished after msTimeout; the task itself
            // is not stopped and keeps running.
            if (await Task.WhenAny(task, Task.Delay(msTimeout)) != task)
                throw new TimeoutException("Waited in vain for " + what);
            // Awaiting the finished task rethrows its own exception, if it failed, rather than a
            // wrapped one.
            return await task;
        }

        public Task<CoderController.CoderDetectionEventArgs> NextCoderEvent(bool attached, string serial)
        {
            var done = new TaskCompletionSource<CoderController.CoderDetectionEventArgs>();
            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            CoderController.CoderDetectionEventHandler handler = null;
            handler = (s, e) =>
            {
                // Events for other serials are ignored; TrySetResult is true only for the first
                // match, so only that call unsubscribes and a second matching event is dropped.
                if (e.Coder.SerialNumber == serial && done.TrySetResult(e))
                {
                    CoderController.Instance.CoderAttached -= handler;
                    CoderController.Instance.CoderDetached -= handler;
                }
            };
            // Subscribing here, before the caller plugs, means an event raised right after Plug
            // cannot be missed.
            if (attached)
                CoderController.Instance.CoderAttached += handler;
            else
                CoderController.Instance.CoderDetached += handler;
            return Within(done.Task, (attached ? "attach of " : "detach of ") + serial);
        }

        public Task<CoderController.OpticDetectionEventArgs> NextOpticEvent(bool inserted, OpticForm form)
        {
            var done = new TaskCompletionSource<CoderController.OpticDetectionEventArgs>();
            CoderController.OpticDetectionEventHandler handler = null;
            handler = (s, e) =>
            {
                // Matched by module form only, whatever board or slot raised it.
                if (e.Slot.Form == form && done.TrySetResult(e))
                {
                    CoderController.Instance.OpticInserted -= handler;
                    CoderController.Instance.OpticRemoved -= handler;
                }
            };
            if (inserted)
                CoderController.Instance.OpticInserted += handler;
            else
                CoderController.Instance.OpticRemoved += handler;
            return Within(done.Task, (inserted ? "insertion of " : "removal of ") + form);
        }

        /// <summary>
        /// Reads the module in the slot as MainController.ReadOpticInSlot does.
        /// </summary>
        public static async Task<IOptic> ReadOptic(ISlot slot)
        {
            var optic = OpticController.Instance.CreateOptic(slot.Form);
            // Close sits in finally, so it runs even when the read throws, which
            // AModulePulledBeforeItIsReadFailsAndLeavesTheBoardFree relies on.
            await optic.Open(slot);
            try
            {
                await optic.ReadOpticInfo();
            }
            finally
            {
                // The argument is Close's leavePowered flag: the module stays powered only while
                // the controller's TxEnabled is set.
                await optic.Close(CoderController.Instance.TxEnabled);
            }
            return optic;
        }

        /// <summary>
        /// Tunes as MainController.TuneOptic does, power cycle included, but throws what
        /// TuneOptic reports through TuningFailed.
        /// </summary>
        public static async Task Tune(IOptic optic, ISlot slot, Channel channel)
        {
            // Detection stays off for the whole tune and power cycle; the finally block switches
            // it back on even when tuning fails.
            CoderController.Instance.DetectOptics = false;
            try
            {
                await optic.Open(slot);
                await slot.Coder.SetTxEnabled(slot, true);
                await optic.TuneChannel(channel.InternalNumber);
                await optic.WaitOpticTuned(channel.InternalNumber);
                await optic.ReadOpticInfo();

                // Close(false) powers the module down; after 100 ms it is opened and read again,
                // so the channel checked below is the one it kept through the power cycle.
                await optic.Close(false);
                await Task.Delay(100);
                await optic.Open(slot);
                await optic.ReadOpticInfo();
                // A module that comes back on any other channel is reported as a failed tune.
                if (optic.TunableChannel.InternalNumber != channel.InternalNumber)
                    throw new OpticBase.OpticTuningFailedException(optic, null);
            }
            finally
            {
                // When the controller's TxEnabled is off, the slot's TX is set back with false; an
                // error there is swallowed so Close and the detection restore still run.
                if (!CoderController.Instance.TxEnabled)
                    try { await slot.Coder.SetTxEnabled(slot, false); } catch (Exception) { }
                await optic.Close(CoderController.Instance.TxEnabled);
                CoderController.Instance.DetectOptics = true;
            }
        }
    }
}
