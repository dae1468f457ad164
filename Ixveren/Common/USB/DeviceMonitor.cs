using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;

namespace Ixveren.Common.USB
{
    /// <summary>
    /// Lists the present devices every interval and raises DeviceAdded and DeviceRemoved for the
    /// differences from the last list. The first list, taken as soon as it starts, raises nothing.
    /// </summary>
    public class DeviceMonitor
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public class DeviceMonitorEventArgs : EventArgs
        {
            public Device Device;
        }

        public event EventHandler<DeviceMonitorEventArgs> DeviceAdded;
        public event EventHandler<DeviceMonitorEventArgs> DeviceRemoved;

        private readonly Func<IEnumerable<Device>> getDevices;
        private readonly int msInterval;
        private Timer timer;
        private HashSet<Device> lastDevices;

        public DeviceMonitor(Func<IEnumerable<Device>> getDevices, int msInterval)
        {
            this.getDevices = getDevices;
            this.msInterval = msInterval;
        }

        public void Start()
        {
            // One shot at a time, armed again after each pass, so passes never overlap.
            timer = new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
            timer.Change(0, Timeout.Infinite);
        }

        private void Poll()
        {
            try
            {
                var devices = new HashSet<Device>(getDevices());
                if (lastDevices != null)
                {
                    foreach (var device in lastDevices.Except(devices).ToList())
                        DeviceRemoved?.Invoke(this, new DeviceMonitorEventArgs { Device = device });
                    foreach (var device in devices.Except(lastDevices).ToList())
                        DeviceAdded?.Invoke(this, new DeviceMonitorEventArgs { Device = device });
                }
                lastDevices = devices;
            }
            catch (Exception ex)
            {
                log.WarnFormat("Device monitor: {0}", ex.Message);
            }
            timer.Change(msInterval, Timeout.Infinite);
        }
    }
}
