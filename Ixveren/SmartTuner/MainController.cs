using Ixveren.SmartTuner.Coder;
using Ixveren.SmartTuner.Optic;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

namespace Ixveren.SmartTuner
{
    /// <summary>
    /// Singleton that turns CoderController hardware events into UI events. Every event is raised
    /// through Application.Current.Dispatcher.Invoke, so handlers run on the UI thread and finish
    /// before the raising code continues.
    /// </summary>
    public class MainController
    {
        //--------------------------------------------------------
        // Events
        //--------------------------------------------------------
        public event EventHandler CoderNotFound;
        public event CoderController.CoderDetectionEventHandler CoderFound;
        public event EventHandler OpticNotDetected;
        public event EventHandler TooManyOptics;
        public event ExceptionEventHandler OpticReadError;
        public event OpticUpdatedEventHandler OpticDetected;
        public event TuningEventHandler TuningStarted;
        public event OpticUpdatedEventHandler TuningSucceeded;
        public event ExceptionEventHandler TuningFailed;

        public delegate void OpticUpdatedEventHandler(object sender, OpticUpdatedEventArgs e);
        public class OpticUpdatedEventArgs : EventArgs
        {
            public IOptic Optic;
        }

        public delegate void TuningEventHandler(object sender, TuningEventArgs e);
        public class TuningEventArgs : EventArgs
        {
            public Channel TuningChannel;
        }

        public delegate void ExceptionEventHandler(object sender, ExceptionEventArgs e);
        public class ExceptionEventArgs : EventArgs
        {
            public Exception ex;
        }

        #region Singleton
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lazy creates the instance once, on the first Instance access. The constructor subscribes
        /// to CoderController then, and these subscriptions are never removed.
        /// </summary>
        private static readonly Lazy<MainController> instance = new Lazy<MainController>(() => new MainController());
        public static MainController Instance { get { return instance.Value; } }

        // Private constructor for singleton instance, equivalent to having a private static instance, a public get for it,
        // and a private constructor.
        private MainController()
        {
            CoderController.Instance.CoderAttached += OnCoderAttached;
            CoderController.Instance.CoderDetached += OnCoderDetached;
            CoderController.Instance.OpticInserted += OnOpticInserted;
            CoderController.Instance.OpticRemoved += OnOpticRemoved;
        }
        #endregion

        /// <summary>
        /// Start up smart tuner and begin attempted to read inserted optics
        /// </summary>
        /// <returns></returns>
        public async Task Initialize()
        {
            await CoderController.Instance.Initialize();
            if (CoderController.Instance.GetAttachedCoders().Count() == 0)
                Application.Current.Dispatcher.Invoke(new Action(() => { CoderNotFound?.Invoke(this, EventArgs.Empty); }));

            // Optic detection is switched on only after the coder check, so optic events cannot
            // arrive before CoderNotFound is raised.
            CoderController.Instance.DetectOptics = true;
        }

        /// <summary>
        /// The last optic read and the slot it sits in. Both are cleared when that slot's optic is
        /// removed. TuneOptic needs both.
        /// </summary>
        Coder.ISlot slot;
        Optic.IOptic optic;

        /// <summary>
        /// Tune optic to a new channel
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public async Task TuneOptic(Channel channel)
        {
            // Reads that end during the tune store their own optic and slot in the fields, so the
            // tune works on the ones that stand there when it starts, from its first Open to its
            // Close.
            var optic = this.optic;
            var slot = this.slot;
            // Every failure, including the argument checks below, is reported through TuningFailed
            // instead of being thrown, so callers can await without a try.
            try
            {
                if (optic == null)
                    throw new InvalidOperationException("Called TuneOptic with optic=null");
                if (Channel.INVALID_CHANNEL == channel)
                    throw new InvalidOperationException("Called TuneOptic with an invalid channel");

                log.InfoFormat("Tuning to channel: {0}", channel);
                Application.Current.Dispatcher.Invoke(new Action(() => { TuningStarted?.Invoke(this, new TuningEventArgs() { TuningChannel = channel }); }));

                // Detection stays off during tuning so the power cycle below does not raise
                // removal or insertion events. The finally block switches it back on, also when
                // the open fails.
                CoderController.Instance.DetectOptics = false;
                try
                {
                    await optic.Open(slot);
                    // TX is enabled for the whole tune whatever the UI setting is. The finally
                    // block turns it off again unless the UI asked for it.
                    await slot.Coder.SetTxEnabled(slot, true);
                    await optic.TuneChannel(channel.InternalNumber);
                    // Waiting first makes the following ReadOpticInfo report the new channel
                    // rather than the one being left.
                    await optic.WaitOpticTuned(channel.InternalNumber);
                    await optic.ReadOpticInfo();

                    log.Info("Tuning successful.  Power cycling to confirm new channel persisted");

                    // Close(false) powers the module down and the reopen powers it up, 100 ms
                    // later. The second read shows whether the module kept the channel.
                    await optic.Close(false);
                    await Task.Delay(100);
                    await optic.Open(slot);
                    await optic.ReadOpticInfo();

                    //Check that new channel persists after power cycling
                    if (optic.TunableChannel.InternalNumber != channel.InternalNumber)
                    {
                        log.Warn("Tuning failed: new channel did not persist after power cycling");
                        // This goes to the outer catch, so a channel that did not persist is
                        // reported as TuningFailed.
                        throw new OpticBase.OpticTuningFailedException(optic, null);
                    }

                    log.Info("New channel confirmed.");
                    Application.Current.Dispatcher.Invoke(new Action(() => { TuningSucceeded?.Invoke(this, new OpticUpdatedEventArgs() { Optic = optic }); }));
                }
                finally
                {
                    //Make sure TX is turned off if requiested by UI
                    if (!CoderController.Instance.TxEnabled)
                        try { await slot.Coder.SetTxEnabled(slot, false); } catch (Exception) { }

                    // The optic stays powered when the UI has TX enabled. An error from the TX-off
                    // call above is swallowed so this close and the detection restart still run;
                    // the close does nothing when an open failed.
                    await optic.Close(CoderController.Instance.TxEnabled);//Keep optic on if TX is enabled
                    CoderController.Instance.DetectOptics = true;//Start looking for optics again
                }
            }
            catch(Exception ex)
            {
                // Only the message is logged. The full exception reaches the UI through
                // TuningFailed.
                log.ErrorFormat("TuneOptic: {0}", ex.Message);
                Application.Current.Dispatcher.Invoke(new Action(() => { TuningFailed?.Invoke(this, new ExceptionEventArgs() { ex = ex }); }));
            }
        }
 
        /// <summary>
        /// Reads the module in the given slot and raises OpticDetected. The optic is closed whether
        /// or not the read succeeds. The slot and optic fields change only after a successful read.
        /// </summary>
        private async Task ReadOpticInSlot(Coder.ISlot slot)
        {
            // Several removals can start reads at once, so each call uses the optic it created.
            var newOptic = Optic.OpticController.Instance.CreateOptic(slot.Form);
            await newOptic.Open(slot);
            try
            {
                await newOptic.ReadOpticInfo();
                this.slot = slot;
                optic = newOptic;
                Application.Current.Dispatcher.Invoke(new Action(() => { OpticDetected?.Invoke(this, new OpticUpdatedEventArgs() { Optic = newOptic }); }));
            }
            finally { await newOptic.Close(CoderController.Instance.TxEnabled); }
        }

        private void OnCoderAttached(object sender, CoderController.CoderDetectionEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() => { CoderFound?.Invoke(this, e); }));
        }
        /// <summary>
        /// When other coders remain, the first one is reported as found so the UI keeps a coder to
        /// show.
        /// </summary>
        private void OnCoderDetached(object sender, CoderController.CoderDetectionEventArgs e)
        {
            //Pass on the CoderNotFound event
            if (e.AttachedCoders.Count == 0)
                Application.Current.Dispatcher.Invoke(new Action(() => { CoderNotFound?.Invoke(this, e); }));
            else
                Application.Current.Dispatcher.Invoke(new Action(() => { CoderFound?.Invoke(this, new CoderController.CoderDetectionEventArgs() { Coder = e.AttachedCoders[0], AttachedCoders = e.AttachedCoders }); }));
        }

        /// <summary>
        /// async void: any exception not caught here would escape to the synchronization context,
        /// so every failure is turned into OpticReadError.
        /// </summary>
        private async void OnOpticInserted(object sender, CoderController.OpticDetectionEventArgs e)
        {
            try
            {
                // Once a slot is held, insertions on other coders are ignored. With no slot yet,
                // any coder is accepted.
                if (slot == null || slot.Coder == e.Slot.Coder)
                {
                    //Only tune if there is exactly one optic inserted
                    if (1 == e.FilledSlots.Count)
                        await ReadOpticInSlot(e.Slot);
                    else
                        Application.Current.Dispatcher.Invoke(new Action(() => { TooManyOptics?.Invoke(this, EventArgs.Empty); }));
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("OnOpticInserted: {0}", ex.Message);
                Application.Current.Dispatcher.Invoke(new Action(() => { OpticReadError?.Invoke(this, new ExceptionEventArgs() { ex = ex }); }));
            }
        }

        /// <summary>
        /// Handle the removal of an optic.
        /// If exactly one optic remains, read it; if the current optic was removed, signal the UI.
        /// </summary>
        private async void OnOpticRemoved(object sender, CoderController.OpticDetectionEventArgs e)
        {
            try
            {
                //If their is exactly one optic inserted, read it
                if(1 == e.FilledSlots.Count())
                {
                    // The remaining optic is read even when it was not the one removed. This makes
                    // it the current optic.
                    await ReadOpticInSlot(e.FilledSlots.First());
                }
                //Otherwise, if it was the last/only optic removed, signal the UI
                else if (e.Slot == slot)
                {
                    // The event is raised before the fields are cleared, and because Invoke is
                    // synchronous the handlers still see the old state.
                    Application.Current.Dispatcher.Invoke(new Action(() => { OpticNotDetected?.Invoke(this, EventArgs.Empty); }));
                    slot = null;
                    optic = null;
                }
                //If their are no optics inserted, or more than one, do nothing
            }
            catch (Exception ex)
            {
                log.ErrorFormat("OnOpticRemoved: {0}", ex.Message);
                Application.Current.Dispatcher.Invoke(new Action(() => { OpticReadError?.Invoke(this, new ExceptionEventArgs() { ex = ex }); }));
            }
        }
    }
}
