/*
 * Drives an XFP optic entirely through DEVICE_A0. Identity strings, the channel grid and the
 * current channel come from fixed registers, and a zero grid field marks the optic as not tunable.
 * Channel writes wait for the interrupt register to clear, then clear the latched status before
 * writing. When no tuning bit is set, GetTuningState uses tuningStoppedTime to time a quiet period
 * and reports success only once that period has lasted TUNING_STABLE_MS across polls.
 */
using Ixveren.Common;
using Ixveren.SmartTuner.Optic;
using System;
using System.Threading.Tasks;

namespace Ixveren.SmartTuner.Optic
{
    public class XFP : OpticBase
    {
        #region Constants

        /// <summary>
        /// Length of quiet polling, with no latched or tuning bit set, after which GetTuningState
        /// treats the tune as succeeded.
        /// </summary>
        private const int TUNING_STABLE_MS = 2500;

        #endregion
        #region Fields

        /// <summary>
        /// Time of the first quiet poll in the current quiet run. It is null after any poll that
        /// sees a latched or tuning bit, and after a quiet run has been reported as success.
        /// </summary>
        protected DateTime? tuningStoppedTime;

        #endregion

        #region Enums

        // INF-8077 Table 10.  OPTICS_STATUS Bits
        protected enum BIT_STATUS
        {
            TX_NR = 7,      // RO/L
            TX_FAULT = 6,   // RO/L
            TX_TUNING = 2   // RO/L
        }
        /// <summary>
        /// Bit indices tested against latched register 85. BIT_STATUS bits are tested against
        /// register 111.
        /// </summary>
        protected enum BIT_LATCHED_STATUS
        {
            NEW_CHANNEL_ACQUIRED = 3,
            BAD_CHANNEL_REQUESTED = 4,
            WAVELENGTH_UNLOCKED = 5
        }

        #endregion

        #region Properties

        public override OpticForm Form { get { return OpticForm.XFP; } }

        #endregion

        #region Constructor

        public XFP() { }

        #endregion

        #region Methods - Overrides

        public override async Task<string> ReadSerialNumber()
        {
            RegArray ra = await Read(DEVICE_A0, 196, 16);
            return ra.ToASCII().Trim();
        }

        public override async Task<string> ReadPartNumber()
        {
            RegArray ra = await Read(DEVICE_A0, 168, 16);
            return ra.ToASCII().Trim();
        }

        public override async Task<string> ReadVendorName()
        {
            RegArray ra = await Read(DEVICE_A0, 148, 16);
            return ra.ToASCII().Trim();
        }

        public override async Task<ChannelGrid> ReadChannelGrid()
        {
            RegArray ra = await Read(DEVICE_A0, 60, 10);
            double first = ByteArrayToFrequencyTHz(ra.ToByteArray(1, 0, 4));
            double last = ByteArrayToFrequencyTHz(ra.ToByteArray(1, 4, 4));
            double spacing = 0.1 * ByteUtil.ByteArrayToUInt(ra.ToByteArray(1, 8, 2), ByteUtil.Endian.Big);
            // Any zero field, such as blank grid registers, raises OpticNotTunableException
            // instead of returning a grid.
            if (0d == first || 0d == last || 0d == spacing)
                throw new OpticNotTunableException(this);
            return new ChannelGrid(first, last, spacing);
        }

        public override async Task<int> ReadTunableChannel()
        {
            RegArray ra = await Read(DEVICE_A0, 112, 2);
            return (int)ByteUtil.ByteArrayToUInt(ra.ToByteArray(), ByteUtil.Endian.Big);
        }

        protected override async Task WriteTunableChannel(int channel)
        {
            // Wait for ~INTERRUPT register (LMM:6E) to be cleared
            bool result = await Polling.PollUntil(async (t) =>
            {
                RegArray rs = await Read(DEVICE_A0, 110, 1, 1, true);
                // A read that returns no registers counts as not ready, so polling goes on until
                // the 2000 ms limit instead of failing at once.
                byte status = (rs.RegisterCount > 0) ? rs.ToByteArray()[0] : (byte)0;
                return ((rs.RegisterCount > 0) && !ByteUtil.TestBit(2, status));
            }
            , 2000);
            if (!result)
            {
                log.WarnFormat("Optic had ~INTERRUPT (LMM:6E bit 2) set after {0} ms", 2000);
                throw new OpticTimeoutException(this);
            }


            // Comes after the interrupt wait and before the write, so a bit latched by an earlier
            // tune isn't taken as this request's result.
            await Read(DEVICE_A0, 85);  // Read to clear "New channel" status bit
            RegArray ra = new RegArray(1, ByteUtil.UIntToByteArray((uint)channel, 2, ByteUtil.Endian.Big));
            await Write(DEVICE_A0, 112, ra);
        }

        protected override async Task<TuningState> GetTuningState()
        {
            RegArray ra = await Read(DEVICE_A0, 111);
            LastStatus = ra.ToByteArray()[0];

            ra = await Read(DEVICE_A0, 85);
            LastLatchedStatus = ra.ToByteArray()[0];

            // Precedence runs from a rejected channel, to an acquired channel, to an unlocked
            // wavelength or a tune in progress. Each of these clears the quiet timer.
            if (ByteUtil.TestBit((int)BIT_LATCHED_STATUS.BAD_CHANNEL_REQUESTED, LastLatchedStatus))
            {
                LastTuningState = TuningState.TUNING_FAILED;
                tuningStoppedTime = null;
            }
            else if (ByteUtil.TestBit((int)BIT_LATCHED_STATUS.NEW_CHANNEL_ACQUIRED, LastLatchedStatus))
            {
                LastTuningState = TuningState.TUNING_SUCCEEDED;
                tuningStoppedTime = null;
            }
            else if (ByteUtil.TestBit((int)BIT_LATCHED_STATUS.WAVELENGTH_UNLOCKED, LastLatchedStatus) ||
                     ByteUtil.TestBit((int)BIT_STATUS.TX_TUNING, LastStatus))
            {
                LastTuningState = TuningState.TUNING;
                tuningStoppedTime = null;
            }
            else
            {
                // LastTuningState isn't reset at the start, so quiet polls return the previous
                // state until the timer runs out. A quiet poll at 0 ms starts the timer, at 1000
                // ms the prior state is still returned, and at 2600 ms TUNING_SUCCEEDED is
                // returned and the timer cleared.
                if (!tuningStoppedTime.HasValue)
                    tuningStoppedTime = DateTime.Now;
                else
                    if ((DateTime.Now - tuningStoppedTime.Value).TotalMilliseconds >= TUNING_STABLE_MS)
                    {
                        LastTuningState = TuningState.TUNING_SUCCEEDED;
                        tuningStoppedTime = null;
                    }
            }

            log.DebugFormat("GetTuningState: {0}", LastTuningState);

            return LastTuningState;
        }

        protected override async Task WaitOpticReady(int msTimeout)
        {
            await WaitOpticReady(DEVICE_A0, msTimeout);

            // Gets its own msTimeout after the visibility wait, so the whole call can take up to
            // about twice msTimeout.
            bool result = await Polling.PollUntil(async (t) =>
            {
                bool ready = false;
                RegArray ra = await Read(DEVICE_A0, 110, 1, 1, true);
                if (ra.RegisterCount > 0)
                {
                    byte data = ra.ToByteArray()[0];
                    // Ready when bit 0 is clear or bit 5 is set. An empty read leaves ready false,
                    // and polling continues.
                    ready = ((ra.RegisterCount > 0) && (!ByteUtil.TestBit(0, data) || ByteUtil.TestBit(5, data)));
                }
                return ready;
            }, msTimeout);

            if (!result)
            {
                log.WarnFormat("Optic did not respond after being powered for {0} ms", msTimeout);
                throw new OpticTimeoutException(this);
            }
        }

        #endregion
    }
}
