using System;

namespace Ixveren.Common.Windows
{
    /// <summary>
    /// Constants of the Windows API that the device classes pass to setupapi and kernel32.
    /// </summary>
    public static class WindowsConst
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Flags of SetupDiGetClassDevs.
        /// </summary>
        [Flags]
        public enum DIGCF : uint
        {
            PRESENT = 0x02,
            ALLCLASSES = 0x04,
            DEVICEINTERFACE = 0x10
        }
    }
}
