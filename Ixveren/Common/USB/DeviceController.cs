using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixveren.Common.USB
{
    /// <summary>
    /// Keeps one Device per instance ID, lists the present devices through the setup API and,
    /// through its DeviceMonitor, tells when a USB device is plugged in or pulled out.
    /// </summary>
    public class DeviceController
    {
        private static readonly Lazy<DeviceController> instance = new Lazy<DeviceController>(() => new DeviceController());

        public static DeviceController Instance => instance.Value;

        /// <summary>
        /// How often the monitor compares the present devices with the last list.
        /// </summary>
        private const int MONITOR_INTERVAL_MS = 500;

        private readonly Dictionary<string, Device> devicesByInstanceID = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        private readonly DeviceMonitor monitor;

        public event EventHandler<DeviceMonitor.DeviceMonitorEventArgs> USBDeviceAdded;
        public event EventHandler<DeviceMonitor.DeviceMonitorEventArgs> USBDeviceRemoved;

        private DeviceController()
        {
            monitor = new DeviceMonitor(GetCurrentDevices, MONITOR_INTERVAL_MS);
            monitor.DeviceAdded += (s, e) => { if (e.Device.IsUSBDevice) USBDeviceAdded?.Invoke(this, e); };
            monitor.DeviceRemoved += (s, e) => { if (e.Device.IsUSBDevice) USBDeviceRemoved?.Invoke(this, e); };
            monitor.Start();
        }

        /// <summary>
        /// The devices present now, of every class.
        /// </summary>
        public IEnumerable<Device> GetCurrentDevices()
        {
            using (var list = new DeviceInfoList((string)null))
                return list.GetDevices().ToList();
        }

        public Device GetDeviceByInstanceID(string instanceID)
        {
            lock (devicesByInstanceID)
            {
                Device device;
                if (!devicesByInstanceID.TryGetValue(instanceID, out device))
                {
                    device = new Device(instanceID);
                    devicesByInstanceID[instanceID] = device;
                }
                return device;
            }
        }
    }
}
