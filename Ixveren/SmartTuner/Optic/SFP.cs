/*
 * Drives an SFP optic through two register devices. Identity strings are 16 ASCII bytes read from
 * DEVICE_A0. Grid, channel, tuning writes and status come from DEVICE_A2, after AccessTunableData
 * has made table 02 the selected page through register 127. Each of those four methods calls
 * AccessTunableData first, and the tunableDataReady flag skips the table check once it has
 * succeeded. GetTuningState merges the status and latched-status registers into one TuningState.
 */
using Ixveren.Common;
using Ixveren.SmartTuner.Optic;
using System;
using System.Threading.Tasks;

namespace Ixveren.SmartTuner.Optic
{
    public class SFP : OpticBase
    {
        #region Constants

        /// <summary>
        /// Pause between writing the table-select register and reading it back.
        /// </summary>
        private const int TABLE_SELECT_DELAY_MS = 100;

        #endregion

        #region Enums

        // SFF-8472 Table 8-2.  Tunable Transceiver A/D Bits
        protected enum BIT_STATUS
        {
            TX_TUNING = 4
        }
        /// <summary>
        /// Bit indices tested against latched register 172, which GetTuningState stores in
        /// LastLatchedStatus.
        /// </summary>
        protected enum BIT_LATCHED_STATUS
        {
            NEW_CHANNEL_ACQUIRED = 3,
            BAD_CHANNEL_REQUESTED = 4
        }

        #endregion

        #region Properties

        public override OpticForm Form { get { return OpticForm.SFP; } }

        #endregion

        #region Constructor

        public SFP() { }

        #endregion

        #region Methods - Overrides

        public override async Task<string> ReadSerialNumber()
        {
            RegArray ra = await Read(DEVICE_A0, 68, 16);
            return ra.ToASCII().Trim();
        }

        public override async Task<string> ReadPartNumber()
        {
            RegArray ra = await Read(DEVICE_A0, 40, 16);
            return ra.ToASCII().Trim();
        }

        public override async Task<string> ReadVendorName()
        {
            RegArray ra = await Read(DEVICE_A0, 20, 16);
            return ra.ToASCII().Trim();
        }

        public override async Task<ChannelGrid> ReadChannelGrid()
        {
            await AccessTunableData();

            RegArray ra = await Read(DEVICE_A2, 132, 10);
            double first = ByteArrayToFrequencyTHz(ra.ToByteArray(1, 0, 4));
            double last = ByteArrayToFrequencyTHz(ra.ToByteArray(1, 4, 4));
            // Spacing is a big-endian 16-bit count scaled by 0.1: bytes 0x01,0xF4 give 500, so the
            // spacing is 50.0.
            double spacing = 0.1 * ByteUtil.ByteArrayToUInt(ra.ToByteArray(1, 8, 2), ByteUtil.Endian.Big);
            return new ChannelGrid(first, last, spacing);
        }

        public override async Task<int> ReadTunableChannel()
        {
            await AccessTunableData();

            RegArray ra = await Read(DEVICE_A2, 144, 2);
            return (int)ByteUtil.ByteArrayToUInt(ra.ToByteArray(), ByteUtil.Endian.Big);
        }

        protected override async Task AccessTunableData()
        {
            // Once the flag is set, the register 127 read is skipped entirely, so later calls add
            // no bus traffic for the table check.
            if (!tunableDataReady)
            {
                RegArray ra = await Read(DEVICE_A2, 127);
                if (ra.ToByteArray()[0] != 0x02 /* Table 02 */)
                {
                    // Select Table 02
                    await Write(DEVICE_A2, 127, new RegArray(1, new byte[] { 0x02 }));
                    await Task.Delay(TABLE_SELECT_DELAY_MS);
                    // Reads the register back rather than trusting the write; any value other than
                    // 0x02 is treated as a non-tunable optic.
                    RegArray rb = await Read(DEVICE_A2, 127);
                    if (rb.ToByteArray()[0] != 0x02) /* not tunable */
                    {
                        log.Warn("Unable to select SFP table 02; optic may not be tunable");
                        throw new OpticNotTunableException(this);
                    }
                }
                tunableDataReady = true;
            }
        }

        protected override async Task WriteTunableChannel(int channel)
        {
            await AccessTunableData();

            // Must come before the channel write, so a bit latched by an earlier tune can't make
            // GetTuningState report this request as acquired.
            await Read(DEVICE_A2, 172);  // Read to reset "New channel" status
            // For example, channel 37 becomes bytes 0x00,0x25 in register 144, the same register
            // ReadTunableChannel reads back.
            RegArray ra = new RegArray(1, ByteUtil.UIntToByteArray((uint)channel, 2, ByteUtil.Endian.Big));
            await Write(DEVICE_A2, 144, ra);
        }

        protected override async Task<TuningState> GetTuningState()
        {
            // Reset first, so a poll with none of the tested bits set returns IDLE rather than a
            // stale result.
            LastTuningState = TuningState.IDLE;

            await AccessTunableData();

            RegArray ra = await Read(DEVICE_A2, 168);
            LastStatus = ra.ToByteArray()[0];

            ra = await Read(DEVICE_A2, 172);
            LastLatchedStatus = ra.ToByteArray()[0];

            // Order matters: if latched bits 4 and 3 are both set, the request is reported as
            // failed.
            if (ByteUtil.TestBit((int)BIT_LATCHED_STATUS.BAD_CHANNEL_REQUESTED, LastLatchedStatus))
                LastTuningState = TuningState.TUNING_FAILED;
            else if (ByteUtil.TestBit((int)BIT_LATCHED_STATUS.NEW_CHANNEL_ACQUIRED, LastLatchedStatus))
                LastTuningState = TuningState.TUNING_SUCCEEDED;
            else if (ByteUtil.TestBit((int)BIT_STATUS.TX_TUNING, LastStatus))
                LastTuningState = TuningState.TUNING;

            log.DebugFormat("GetTuningState: {0}", LastTuningState);

            return LastTuningState;
        }

        protected override async Task WaitOpticReady(int msTimeout)
        {
            // Just check device is visible
            await WaitOpticReady(DEVICE_A0, msTimeout);
        }

        #endregion
    }
}
