// Stand-in for FTDI's managed D2XX wrapper (FTD2XX_NET.FTDI), which no package registry serves.
// Only the members this project calls: FT4222 derives from it, and FTDICoderBase opens the board
// by serial number, reads its device type and closes it. It loads the ftd2xx library by name
// through kernel32's LoadLibrary, as FT4222 loads LibFT4222; on these machines that is the bench
// stand-in in stubs/bench.
using System;
using System.Runtime.InteropServices;

namespace FTD2XX_NET
{
    public class FTDI
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        private delegate FT_STATUS tFT_OpenEx(string serialNumber, uint flags, ref IntPtr ftHandle);
        private delegate FT_STATUS tFT_Close(IntPtr ftHandle);
        private delegate FT_STATUS tFT_GetDeviceInfo(IntPtr ftHandle, ref FT_DEVICE ftDevice, ref uint id, byte[] serialNumber, byte[] description, IntPtr dummy);

        private const uint FT_OPEN_BY_SERIAL_NUMBER = 0x00000001;

        /// <summary>
        /// Handle of the loaded ftd2xx library; IntPtr.Zero when it could not be loaded.
        /// </summary>
        protected IntPtr hFTD2XXDLL = IntPtr.Zero;

        /// <summary>
        /// Handle of the open device; IntPtr.Zero while closed.
        /// </summary>
        protected IntPtr ftHandle = IntPtr.Zero;

        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_UNKNOWN = 3,
            FT_DEVICE_4222H_0 = 10
        }

        public FTDI()
        {
            hFTD2XXDLL = LoadLibrary("ftd2xx.dll");
        }

        public bool IsOpen
        {
            get { return ftHandle != IntPtr.Zero; }
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            var func = GetFunction<tFT_OpenEx>("FT_OpenEx");
            if (func == null)
                return FT_STATUS.FT_OTHER_ERROR;
            IntPtr handle = IntPtr.Zero;
            FT_STATUS status = func(serialnumber, FT_OPEN_BY_SERIAL_NUMBER, ref handle);
            if (status == FT_STATUS.FT_OK)
                ftHandle = handle;
            return status;
        }

        public FT_STATUS Close()
        {
            var func = GetFunction<tFT_Close>("FT_Close");
            if (func == null || ftHandle == IntPtr.Zero)
                return FT_STATUS.FT_OTHER_ERROR;
            FT_STATUS status = func(ftHandle);
            if (status == FT_STATUS.FT_OK)
                ftHandle = IntPtr.Zero;
            return status;
        }

        public FT_STATUS GetDeviceType(ref FT_DEVICE DeviceType)
        {
            var func = GetFunction<tFT_GetDeviceInfo>("FT_GetDeviceInfo");
            if (func == null || ftHandle == IntPtr.Zero)
                return FT_STATUS.FT_OTHER_ERROR;
            uint id = 0;
            return func(ftHandle, ref DeviceType, ref id, new byte[16], new byte[64], IntPtr.Zero);
        }

        private T GetFunction<T>(string name) where T : class
        {
            IntPtr pFunc = hFTD2XXDLL == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(hFTD2XXDLL, name);
            return pFunc == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(pFunc, typeof(T)) as T;
        }
    }
}
