/*
 * Wraps a Windows SetupAPI device information set handle. A constructor either creates an empty
 * set, asks SetupDiGetClassDevs for present devices matching an instance ID and optional interface
 * GUID, or adopts an existing handle; each throws on INVALID_HANDLE_VALUE. GetDevices walks the
 * set by index through SelectDevice, reads each entry's instance ID and maps it to a Device
 * through DeviceController.Instance. Disposing the object destroys the set through Cleanup.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Ixveren.Common.Windows;
using System.Text;

namespace Ixveren.Common.USB
{
    public class DeviceInfoList : Disposable
    {
        /// <summary>
        /// The IntPtr overloads let IntPtr.Zero be passed where the API takes a GUID pointer, which
        /// a ref Guid parameter cannot express.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr nullClassGuid, IntPtr hwndParent);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr hwndParent);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr nullClassGuid, string Enumerator, IntPtr hwndParent, WindowsConst.DIGCF Flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, WindowsConst.DIGCF Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr hDevInfo, uint MemberIndex, ref Device.SP_DEVINFO_DATA DeviceInfoData);

        [DllImport(@"setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr hDevInfo, ref Device.SP_DEVINFO_DATA deviceInfoData, StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr hDevInfo);

        public IntPtr Handle { get; private set; }
        /// <summary>
        /// Shared cursor: SelectDevice resets and refills it on every call, and GetDevices reads it
        /// between yields, so it belongs to the last index tried.
        /// </summary>
        public Device.SP_DEVINFO_DATA SelectedDevice;


        public DeviceInfoList(Guid? guidClass = null, IntPtr? hwndParent = null)
        {
            if (guidClass != null)
            {
                Guid tempGuid = (Guid)guidClass;
                Handle = SetupDiCreateDeviceInfoList(ref tempGuid, hwndParent ?? IntPtr.Zero);
            }
            else
            {
                Handle = SetupDiCreateDeviceInfoList(IntPtr.Zero, hwndParent ?? IntPtr.Zero);
            }

            if (Handle == WindowsConst.INVALID_HANDLE_VALUE)
            {
                throw new Win32ExceptionWithFunction("SetupDiCreateDeviceInfoList", "Invalid DeviceInfoList handle");
            }
        }

        public DeviceInfoList(string instanceID, Guid? interfaceGuid = null)
        {
            if (interfaceGuid != null)
            {
                Guid tempGuid = (Guid)interfaceGuid;
                // PRESENT limits the set to devices that are attached now; instanceID is passed as
                // the Enumerator filter. Without ALLCLASSES only the given interface is listed.
                Handle = SetupDiGetClassDevs(ref tempGuid, instanceID, IntPtr.Zero, WindowsConst.DIGCF.PRESENT | WindowsConst.DIGCF.DEVICEINTERFACE);
            }
            else
            {
                Handle = SetupDiGetClassDevs(IntPtr.Zero, instanceID, IntPtr.Zero, WindowsConst.DIGCF.PRESENT | WindowsConst.DIGCF.ALLCLASSES | WindowsConst.DIGCF.DEVICEINTERFACE);
            }
            if (Handle == WindowsConst.INVALID_HANDLE_VALUE)
            {
                throw new Win32ExceptionWithFunction("SetupDiGetClassDevs", "Invalid DeviceInfoList handle");
            }
            //Select a device by default
            SelectDevice(0);
        }

        /// <summary>
        /// The object takes ownership of hDevInfo, and Cleanup destroys it on Dispose. The
        /// SelectDevice(0) result is ignored, so an empty set still constructs.
        /// </summary>
        public DeviceInfoList(IntPtr hDevInfo)
        {
            if (hDevInfo == WindowsConst.INVALID_HANDLE_VALUE)
            {
                throw new Exception("Invalid DeviceInfoList handle");
            }
            this.Handle = hDevInfo;
            //Select a device by default
            SelectDevice(0);
        }

        /// <summary>
        /// Lazy iterator: nothing is enumerated until the caller iterates. The loop ends at the
        /// first index for which SetupDiEnumDeviceInfo returns false.
        /// </summary>
        public IEnumerable<Device> GetDevices()
        {
            for (uint i = 0; SelectDevice(i); i++)
            {
                //Get the instance id so we can find the corresponding device in the DeviceController's device list
                int size = 0;
                // This first call passes no buffer only to learn the required size; its false
                // result is expected and not checked.
                SetupDiGetDeviceInstanceId(Handle, ref SelectedDevice, null, 0, out size);
                StringBuilder id = new StringBuilder(size);
                if (SetupDiGetDeviceInstanceId(Handle, ref SelectedDevice, id, size, out size))
                {
                    yield return DeviceController.Instance.GetDeviceByInstanceID(id.ToString());
                }
                else
                {
                    throw new Win32ExceptionWithFunction("SetupDiGetDeviceInstanceId");
                }
            }
        }

        private bool SelectDevice(uint i)
        {
            // A fresh struct from DefaultSize is used on each call, so no data from the previous
            // index carries over.
            SelectedDevice = new Device.SP_DEVINFO_DATA().DefaultSize();
            return SetupDiEnumDeviceInfo(Handle, i, ref SelectedDevice);
        }

        protected override void Cleanup()
        {
            SetupDiDestroyDeviceInfoList(Handle);
        }
    }
}
