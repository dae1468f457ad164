/*
 * Base for optic modules reached over I2C through the coder of a slot. Open requests the coder,
 * applies the controller's Tx setting and powers the optic on, and Close powers it off and
 * releases the coder; Read and Write work only between the two. Tuning is split into two calls:
 * TuneChannel writes the channel and sets LastTuningState, then WaitOpticTuned polls the derived
 * GetTuningState until tuning starts and ends, and checks the channel it reads back. Derived
 * classes supply the register reads, the channel write, the tuning state and the readiness wait.
 */
using System;
using System.Threading.Tasks;
using System.Reflection;

using Ixveren.Common;
using Ixveren.SmartTuner.Coder;

namespace Ixveren.SmartTuner.Optic {
    public abstract class OpticBase : IOptic {
        public abstract OpticForm Form { get; }

        public string SerialNumber { get; protected set; }
        public string PartNumber { get; protected set; }
        public string VendorName { get; protected set; }
        public ChannelGrid TunableChannelGrid { get; protected set; }
        public Channel TunableChannel { get; protected set; }
        public bool IsTunable { get; protected set; }

        /// <summary>
        /// Timeouts in milliseconds for the optic to answer after power-on, to leave IDLE after a
        /// channel change, and to finish tuning; derived classes may change them.
        /// </summary>
        protected int PowerOnTimeoutMS { get; set; } = 1000;
        protected int TuningStartTimeoutMS { get; set; } = 2000;
        protected int TuningTimeoutMS { get; set; } = 30000;

        public OpticBase() {
            // Replaces the logger from the field initializer with one named after the concrete
            // derived type.
            this.log = log4net.LogManager.GetLogger(this.GetType());
        }

        public virtual async Task Open(ISlot slot) {
            // Opening without a power flag opens with the optic powered.
            await Open(slot, true);
        }

        /// <summary>
        /// Requests the coder before storing the slot, so Close can release it later. An open that
        /// fails closes again, so the coder is not left held.
        /// </summary>
        protected async Task Open(ISlot slot, bool initialPower) {
            if (null == slot) {
                throw new ArgumentNullException(nameof(slot));
            }

            await slot.Coder.Request();
            this.slot = slot;

            try {
                await slot.Coder.SetTxEnabled(slot, CoderController.Instance.TxEnabled);

                // Power is changed only when it differs from the wanted state, and the ready wait
                // runs only after powering on.
                if (initialPower != slot.Coder.GetPower(slot)) {
                    await SetPower(initialPower);
                    if (initialPower) {
                        await WaitOpticReady(PowerOnTimeoutMS);
                    }
                }
            } catch (Exception) {
                // Passing TxEnabled as leavePowered keeps the optic powered after a failed open
                // when Tx is enabled; the exception is then rethrown.
                await Close(CoderController.Instance.TxEnabled);
                throw;
            }
        }

        /// <summary>
        /// Does nothing when the optic is not open, as after a failed Open.
        /// </summary>
        public async Task Close(bool leavePowered = false) {
            if (slot == null) {
                return;
            }
            // Power-off is skipped when the coder is no longer attached or the caller asked to
            // leave the optic powered; the coder is released either way.
            if (slot.Coder.Attached && !leavePowered) {
                try {
                    await SetPower(false);
                } catch (Exception) { /* It's not a disaster if we can't turn off the power before closing. */ }
            }
            slot.Coder.Release();
            slot = null;
            // The next TuneChannel must run AccessTunableData again.
            tunableDataReady = false;
        }

        public async Task ReadOpticInfo() {
            // Clearing first means no values from an earlier optic remain if a read throws; any
            // exception other than OpticNotTunableException propagates with the fields read so
            // far.
            ResetOpticInfo();

            try {
                SerialNumber = await ReadSerialNumber();
                PartNumber = await ReadPartNumber();
                VendorName = await ReadVendorName();
                TunableChannelGrid = await ReadChannelGrid();
                TunableChannel = TunableChannelGrid.GetChannel(await ReadTunableChannel());
                IsTunable = true;
            } catch (OpticNotTunableException e) {
                log.InfoFormat("ReadOpticInfo: Optic is not tunable", e.Message);
                TunableChannelGrid = null;
                TunableChannel = null;
                IsTunable = false;
            }
        }

        protected void ResetOpticInfo() {
            SerialNumber = null;
            PartNumber = null;
            VendorName = null;
            TunableChannelGrid = null;
            TunableChannel = null;
            IsTunable = false;
        }

        public virtual async Task TuneChannel(int channel) {
            log.InfoFormat("Tuning to channel {0}", channel);
            // Starts each tune from IDLE so WaitOpticTuned does not see the outcome of an earlier
            // tune.
            LastTuningState = TuningState.IDLE;
            await AccessTunableData();

            // When the channel differs, it is written, and after a 100 ms delay and a 100 ms ready
            // wait it is read back; a value that was not taken throws OpticTuningFailedException.
            if (channel != await ReadTunableChannel()) {
                await WriteTunableChannel(channel);
                await Task.Delay(100);
                await WaitOpticReady(100);

                if (channel != await ReadTunableChannel()) {
                    log.Warn("Tuning failed: new channel number was not accepted");
                    throw new OpticTuningFailedException(this);
                }
            } else {
                // When the optic already sits on the channel, a tune that never leaves IDLE within
                // TuningStartTimeoutMS counts as succeeded, so WaitOpticTuned skips its waits and
                // goes straight to the channel check.
                if (!await Common.Polling.PollUntil(async (t) => await GetTuningState() != TuningState.IDLE, TuningStartTimeoutMS)) {
                    LastTuningState = TuningState.TUNING_SUCCEEDED;
                }
            }
        }

        public virtual async Task WaitOpticTuned(int channel) {
            // First stage: unless already marked succeeded, the optic must leave IDLE within
            // TuningStartTimeoutMS.
            if (TuningState.TUNING_SUCCEEDED != LastTuningState) {
                if (!await Common.Polling.PollUntil(async (t) => await GetTuningState() != TuningState.IDLE, TuningStartTimeoutMS)) {
                    log.WarnFormat("Tuning failed: did not enter tuning state after {2} ms (status={0:X2}, latched status={1:X2})",
                        LastStatus, LastLatchedStatus, TuningStartTimeoutMS);
                    throw new OpticTuningFailedException(this);
                }
            }
            // Second stage: while LastTuningState is TUNING, the state is polled until it leaves
            // TUNING, for at most TuningTimeoutMS.
            if (TuningState.TUNING == LastTuningState) {
                if (!await Common.Polling.PollUntil(async (t) => TuningState.TUNING != await GetTuningState(), TuningTimeoutMS, 200)) {
                    log.WarnFormat("Tuning failed: did not leave tuning state after {2} ms (status={0:X2}, latched status={1:X2})",
                        LastStatus, LastLatchedStatus, TuningTimeoutMS);
                    throw new OpticTuningFailedException(this);
                }
            }
            // Any state left after the waits other than TUNING_SUCCEEDED, such as TUNING_FAILED or
            // IDLE, fails the tune.
            if (TuningState.TUNING_SUCCEEDED != LastTuningState) {
                log.WarnFormat("Tuning failed: state={2}, status={0:X2}, latched status={1:X2}", LastStatus, LastLatchedStatus, LastTuningState);
                throw new OpticTuningFailedException(this);
            }

            // Double check that the requested channel matches the optic's reported channel.
            if (channel != await ReadTunableChannel()) {
                log.Warn("Tuning failed: new channel number was not accepted");
                throw new OpticTuningFailedException(this);
            }
        }

        public abstract Task<string> ReadSerialNumber();
        public abstract Task<string> ReadPartNumber();
        public abstract Task<string> ReadVendorName();

        public abstract Task<ChannelGrid> ReadChannelGrid();
        public abstract Task<int> ReadTunableChannel();

        protected abstract Task WriteTunableChannel(int channel);

        protected abstract Task<TuningState> GetTuningState();

        protected TuningState LastTuningState { get; set; }

        protected byte LastStatus { get; set; }
        protected byte LastLatchedStatus { get; set; }

        /// <summary>
        /// The base only sets tunableDataReady; TuneChannel calls this before every channel read.
        /// </summary>
        protected virtual async Task AccessTunableData() {
            await Task.Delay(0);
            tunableDataReady = true;
        }

        protected async Task SetPower(bool power) {
            await slot.Coder.SetPower(slot, power);
            // Power-off clears tunableDataReady, so it must be set again by AccessTunableData.
            if (!power) {
                tunableDataReady = false;
            }
        }

        protected abstract Task WaitOpticReady(int msTimeout);

        /// <summary>
        /// Both Read and Write need an open optic and throw OpticNotOpenException otherwise;
        /// silentFail and ignoreNack are passed to the coder unchanged.
        /// </summary>
        protected async Task<RegArray> Read(I2CAddr device, int? addr, int regCount = 1, int bytesPerReg = 1, bool silentFail = false) {
            if (slot == null) {
                log.Warn("Attempted to call IOptic.Read(...) without Open(...)");
                throw new OpticNotOpenException(this);
            }
            return await slot.Coder.Read(CommTarget.OPTIC, slot, device, addr, regCount, bytesPerReg, silentFail);
        }

        protected async Task Write(I2CAddr device, int? addr, RegArray data, bool ignoreNack = false) {
            if (slot == null) {
                log.Warn("Attempted to call IOptic.Read(...) without Open(...)");
                throw new OpticNotOpenException(this);
            }
            await slot.Coder.Write(CommTarget.OPTIC, slot, device, addr, data, ignoreNack);
        }

        protected async Task WaitOpticReady(I2CAddr device, int msTimeout) {
            // Ack polling on the given device address; no answer within msTimeout throws
            // OpticTimeoutException.
            if (!await slot.Coder.AckPoll(CommTarget.OPTIC, slot, device, msTimeout)) {
                log.WarnFormat("Optic did not respond after being powered for {0} ms", msTimeout);
                throw new OpticTimeoutException(this);
            }
        }

        protected double ByteArrayToFrequencyTHz(byte[] data) {
            // Bytes 0-1 are a big-endian count of whole THz and bytes 2-3 a big-endian count of
            // 0.0001 THz units: 00 C1 01 F4 gives 193 + 500 * 0.0001 = 193.05 THz. At least four
            // bytes are needed.
            return (256 * data[0] + data[1]) + 0.0001 * (256 * data[2] + data[3]);
        }

        #region Constants
        protected readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Static members
        // These are useful for derived classes to avoid redundant I2C address string decoding and parsing.
        protected readonly static I2CAddr DEVICE_A0 = I2CAddr.I2C_8bit(0xA0);
        protected readonly static I2CAddr DEVICE_A2 = I2CAddr.I2C_8bit(0xA2);

        public enum TuningState {
            IDLE = 0,
            TUNING = 1,
            TUNING_SUCCEEDED = 2,
            TUNING_FAILED = 3
        }
        #endregion

        #region Derived classes
        /// <summary>
        /// Every optic exception carries the optic that raised it; each subclass falls back to its
        /// DEFAULT_MESSAGE when no message is given.
        /// </summary>
        public abstract class OpticException : Exception {
            public IOptic optic { get; private set; }

            public OpticException(IOptic optic, string msg) : base(msg) {
                this.optic = optic;
            }
        }

        public class OpticNotOpenException : OpticException {
            public OpticNotOpenException(IOptic optic, string msg = null) : base(optic, msg ?? DEFAULT_MESSAGE) { }
            private static string DEFAULT_MESSAGE = "Attempted to communicate with an optic without opening it first";
        }

        public class OpticTimeoutException : OpticException {
            public OpticTimeoutException(IOptic optic, string msg = null) : base(optic, msg ?? DEFAULT_MESSAGE) { }
            private static string DEFAULT_MESSAGE = "Timed out attempting to communicate with an optic";
        }

        public class OpticNotTunableException : OpticException {
            public OpticNotTunableException(IOptic optic, string msg = null) : base(optic, msg ?? DEFAULT_MESSAGE) { }
            private static string DEFAULT_MESSAGE = "Optic does not appear to be tunable";
        }

        public class OpticTuningTimedOutException : OpticException {
            public OpticTuningTimedOutException(IOptic optic, string msg = null) : base(optic, msg ?? DEFAULT_MESSAGE) { }
            private static string DEFAULT_MESSAGE = "Timed out attempting to tune optic";
        }

        public class OpticTuningFailedException : OpticException {
            public OpticTuningFailedException(IOptic optic, string msg = null) : base(optic, msg ?? DEFAULT_MESSAGE) { }
            private static string DEFAULT_MESSAGE = "Optic tuning failed";
        }

        #endregion

        #region Fields
        /// <summary>
        /// Null while the optic is not open; set by Open after the coder is requested, and cleared
        /// by Close.
        /// </summary>
        private ISlot slot;
        /// <summary>
        /// Set by AccessTunableData, and cleared when power goes off and on Close.
        /// </summary>
        protected bool tunableDataReady;
        #endregion
    }
}
