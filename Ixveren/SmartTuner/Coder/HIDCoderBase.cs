using System;
using System.IO;
using System.Threading.Tasks;
using Ixveren.Common.HID;
using Ixveren.Common.USB;

namespace Ixveren.SmartTuner.Coder
{
    /// <summary>
    /// Base of the coders that speak HID reports: connecting opens the HID interface of the
    /// board's vendor and product ID and serial number, and the board classes read and write
    /// whole reports.
    /// </summary>
    public abstract class HIDCoderBase : CoderBase
    {
        private readonly int vendorID;
        private readonly int productID;
        private readonly string usbSerialNumber;
        private HIDDevice hid;

        protected HIDCoderBase(Device device)
            : base(device)
        {
            vendorID = device.USBVendorID;
            productID = device.USBProductID;
            usbSerialNumber = device.USBSerialNumber;
            // A USB device with a serial number ends its instance ID with it.
            SerialNumber = device.InstanceID.Substring(device.InstanceID.LastIndexOf('\\') + 1);
        }

        public override bool Connected
        {
            get { return hid != null; }
        }

        protected override async Task Connect()
        {
            await Task.Yield();
            // A board without a USB serial number takes the first interface with the board's IDs.
            hid = HIDDevice.Open(vendorID, productID, usbSerialNumber);
            if (hid == null)
                throw new IOException(string.Format("{0} #{1} has no HID interface present", CoderType, SerialNumber));
            ConnectTime = DateTime.Now;
        }

        protected override async Task Disconnect()
        {
            await Task.Yield();
            hid?.Dispose();
            hid = null;
        }

        /// <summary>
        /// Reads one input report. On a timeout it throws, or returns an empty array when
        /// throwOnTimeout is false.
        /// </summary>
        protected async Task<byte[]> HIDRead(int msTimeout, bool throwOnTimeout)
        {
            try
            {
                return await hid.Read(msTimeout);
            }
            catch (TimeoutException) when (!throwOnTimeout)
            {
                return new byte[0];
            }
        }

        protected async Task HIDWrite(byte[] report, int msTimeout)
        {
            await hid.Write(report, msTimeout);
        }

        /// <summary>
        /// The HID boards show no status that the program sets.
        /// </summary>
        public override Task SetStatus(CoderStatus status)
        {
            return Task.FromResult(0);
        }
    }
}
