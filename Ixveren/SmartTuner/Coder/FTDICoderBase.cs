using System;
using System.IO;
using System.Threading.Tasks;
using FTD2XX_NET;
using Ixveren.Common.USB;

namespace Ixveren.SmartTuner.Coder
{
    /// <summary>
    /// Base of the coders on an FTDI chip, opened through the D2XX driver by the serial number of
    /// the chip's interface A.
    /// </summary>
    public abstract class FTDICoderBase : CoderBase
    {
        protected FTDI ftdi;

        /// <summary>
        /// The D2XX serial number of interface A: the USB serial number followed by "A", or "A"
        /// alone when the device has no serial number and Windows made up its instance ID.
        /// </summary>
        protected string FTDISerialNumber { get; private set; }

        protected FTDICoderBase(Device device)
            : base(device)
        {
            FTDISerialNumber = device.USBSerialNumber + "A";
        }

        /// <summary>
        /// Sets ftdi to the driver object of the board's chip.
        /// </summary>
        protected abstract void AssignFTDI();

        /// <summary>
        /// True when the device is this kind of board.
        /// </summary>
        protected abstract Task<bool> ConfirmBoard();

        /// <summary>
        /// Throws when the device is not this kind of board, so that it is not taken as a coder.
        /// </summary>
        public async Task Initialize()
        {
            AssignFTDI();
            if (!await ConfirmBoard())
                throw new IOException(string.Format("{0} is not a {1}", InstanceID, CoderType));
        }

        public override bool Connected
        {
            get { return ftdi != null && ftdi.IsOpen; }
        }

        protected override async Task Connect()
        {
            await Task.Yield();
            var status = ftdi.OpenBySerialNumber(FTDISerialNumber);
            if (status != FTDI.FT_STATUS.FT_OK)
                throw new IOException(string.Format("Unable to open FTDI device {0}: {1}", FTDISerialNumber, status));
            ConnectTime = DateTime.Now;
        }

        protected override async Task Disconnect()
        {
            await Task.Yield();
            ftdi.Close();
        }

        protected FTDI.FT_DEVICE GetDeviceType()
        {
            var deviceType = FTDI.FT_DEVICE.FT_DEVICE_UNKNOWN;
            var status = ftdi.GetDeviceType(ref deviceType);
            if (status != FTDI.FT_STATUS.FT_OK)
                throw new IOException(string.Format("Unable to read the FTDI device type: {0}", status));
            return deviceType;
        }

        /// <summary>
        /// Throws an IOException with message(status) unless the FT4222 call returned FT4222_OK.
        /// </summary>
        protected void FT4222Call(FT4222.FT4222_STATUS status, Func<string, string> message)
        {
            if (status != FT4222.FT4222_STATUS.FT4222_OK)
                throw new IOException(message(status.ToString()));
        }

        /// <summary>
        /// The FTDI boards show no status that the program sets.
        /// </summary>
        public override Task SetStatus(CoderStatus status)
        {
            return Task.FromResult(0);
        }
    }
}
