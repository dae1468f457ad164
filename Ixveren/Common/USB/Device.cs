using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Ixveren.Common.USB
{
    /// <summary>
    /// A device that Windows lists, known by its instance ID, e.g. USB\VID_1915&amp;PID_DEB1\123.
    /// DeviceController keeps one per instance ID.
    /// </summary>
    public class Device
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;

            /// <summary>
            /// The setup API needs cbSize set before it fills the struct.
            /// </summary>
            public SP_DEVINFO_DATA DefaultSize()
            {
                cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                return this;
            }
        }

        private static readonly Regex VID_PID = new Regex(@"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);

        public string InstanceID { get; private set; }

        /// <summary>
        /// True for devices that the USB bus enumerates itself, not for their HID or other children.
        /// </summary>
        public bool IsUSBDevice
        {
            get { return InstanceID.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Vendor and product ID from the VID_xxxx&amp;PID_xxxx part of the instance ID; 0 without it.
        /// </summary>
        public int USBVendorID { get; private set; }

        public int USBProductID { get; private set; }

        /// <summary>
        /// The USB serial number that ends the instance ID, or null when the device has none and
        /// Windows made up that part, which then holds '&amp;'.
        /// </summary>
        public string USBSerialNumber
        {
            get
            {
                string last = InstanceID.Substring(InstanceID.LastIndexOf('\\') + 1);
                return last.Contains("&") ? null : last;
            }
        }

        public Device(string instanceID)
        {
            InstanceID = instanceID;
            var match = VID_PID.Match(instanceID);
            if (match.Success)
            {
                USBVendorID = int.Parse(match.Groups[1].Value, NumberStyles.HexNumber);
                USBProductID = int.Parse(match.Groups[2].Value, NumberStyles.HexNumber);
            }
        }
    }
}
