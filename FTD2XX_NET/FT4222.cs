using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FTD2XX_NET
{
    /// <summary>
    /// FT4222 C# Wrapper Code
    /// </summary>
    public class FT4222 : FTD2XX_NET.FTDI
    {
        #region Import native dll functions

        /// <summary>
        /// The helper library is loaded by name at runtime rather than bound through DllImport.
        /// This way the assembly loads even when the library is absent, and the failure surfaces as
        /// a message box instead of DllNotFoundException.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        #endregion

        #region Private variables
        #region DLL handles

        /// <summary>
        /// IntPtr.Zero means the helper isn't loaded. GetFunction checks this before any native
        /// call.
        /// </summary>
        private IntPtr hLIBFT4222 = IntPtr.Zero;

        #endregion

        #region Function pointers

        /// <summary>
        /// Each entry point is resolved once in the constructor. It stays IntPtr.Zero when the
        /// library or that export is missing.
        /// </summary>
        private IntPtr pFT4222_UnInitialize = IntPtr.Zero;
        private IntPtr pFT4222_SetClock = IntPtr.Zero;
        private IntPtr pFT4222_GetClock = IntPtr.Zero;
        private IntPtr pFT4222_SetSuspendOut = IntPtr.Zero;
        private IntPtr pFT4222_SetWakeUpInterrupt = IntPtr.Zero;
        private IntPtr pFT4222_SetInterruptTrigger = IntPtr.Zero;
        private IntPtr pFT4222_GetMaxTransferSize = IntPtr.Zero;
        private IntPtr pFT4222_SetEventNotification = IntPtr.Zero;
        private IntPtr pFT4222_GetVersion = IntPtr.Zero;
        private IntPtr pFT4222_SPIMaster_Init = IntPtr.Zero;
        private IntPtr pFT4222_SPIMaster_SetLines = IntPtr.Zero;
        private IntPtr pFT4222_SPIMaster_SetDrivingStrength = IntPtr.Zero;
        private IntPtr pFT4222_SPIMaster_SingleRead = IntPtr.Zero;
        private IntPtr pFT4222_SPIMaster_SingleWrite = IntPtr.Zero;
        private IntPtr pFT4222_SPIMaster_SingleReadWrite = IntPtr.Zero;
        private IntPtr pFT4222_SPIMaster_MultiReadWrite = IntPtr.Zero;
        private IntPtr pFT4222_SPISlave_Init = IntPtr.Zero;
        private IntPtr pFT4222_SPISlave_GetRxStatus = IntPtr.Zero;
        private IntPtr pFT4222_SPISlave_Read = IntPtr.Zero;
        private IntPtr pFT4222_SPISlave_Write = IntPtr.Zero;
        private IntPtr pFT4222_SPI_ResetTransaction = IntPtr.Zero;
        private IntPtr pFT4222_SPI_Reset = IntPtr.Zero;
        private IntPtr pFT4222_I2CMaster_Init = IntPtr.Zero;
        private IntPtr pFT4222_I2CMaster_Read = IntPtr.Zero;
        private IntPtr pFT4222_I2CMaster_Write = IntPtr.Zero;
        private IntPtr pFT4222_I2CMaster_Reset = IntPtr.Zero;
        private IntPtr pFT4222_I2CMaster_GetStatus = IntPtr.Zero;
        private IntPtr pFT4222_I2CSlave_Init = IntPtr.Zero;
        private IntPtr pFT4222_I2CSlave_GetAddress = IntPtr.Zero;
        private IntPtr pFT4222_I2CSlave_SetAddress = IntPtr.Zero;
        private IntPtr pFT4222_I2CSlave_GetRxStatus = IntPtr.Zero;
        private IntPtr pFT4222_I2CSlave_Read = IntPtr.Zero;
        private IntPtr pFT4222_I2CSlave_Write = IntPtr.Zero;
        private IntPtr pFT4222_I2CSlave_Reset = IntPtr.Zero;
        private IntPtr pFT4222_GPIO_Init = IntPtr.Zero;
        private IntPtr pFT4222_GPIO_Read = IntPtr.Zero;
        private IntPtr pFT4222_GPIO_Write = IntPtr.Zero;
        private IntPtr pFT4222_GPIO_SetInputTrigger = IntPtr.Zero;
        private IntPtr pFT4222_GPIO_GetTriggerStatus = IntPtr.Zero;
        private IntPtr pFT4222_GPIO_ReadTriggerQueue = IntPtr.Zero;

        #endregion
        #endregion

        /// <summary>
        /// FT4222 class constructor.  Attempts to load LIBFT4222.DLL.
        /// </summary>
        public FT4222()
        {
            // Load LIBFT4222.DLL
            if (hFTD2XXDLL != IntPtr.Zero)
            {
                // Runs only when the base FTDI class has loaded its own driver library. Otherwise
                // the helper is never loaded, no message is shown, and every wrapper returns
                // FT4222_OTHER_ERROR.
                if (hLIBFT4222 == IntPtr.Zero)
                {
                    // First try to load the DLLs normally
                    hLIBFT4222 = LoadLibrary("LIBFT4222.DLL");
                    // Plain names resolve through the normal Windows DLL search order. A library
                    // built for the other bitness fails to load, so the 64-bit name is tried next.
                    if (hLIBFT4222 == IntPtr.Zero)
                    {
                        hLIBFT4222 = LoadLibrary("LIBFT4222-64.DLL");
                    }

                    // If that fails, try to load them with absolute paths relative to where
                    // our assembly is executing
                    if (hLIBFT4222 == IntPtr.Zero)
                    {
                        // Falls back to the directory holding this assembly, for when the helper
                        // sits beside it but isn't on the search path.
                        hLIBFT4222 = LoadLibrary(System.IO.Path.GetDirectoryName(this.GetType().Assembly.Location) + @"\LIBFT4222.DLL");
                    }
                    if (hLIBFT4222 == IntPtr.Zero)
                    {
                        hLIBFT4222 = LoadLibrary(System.IO.Path.GetDirectoryName(this.GetType().Assembly.Location) + @"\LIBFT4222-64.DLL");
                    }

                    // Reached only after all four attempts fail. The handle stays zero, and each
                    // wrapper later returns FT4222_OTHER_ERROR without calling native code.
                    if (hLIBFT4222 == IntPtr.Zero)
                    {
                        MessageBox.Show("Unable to load LIBFT4222.DLL.");
                    }
                }

                // Every export is looked up once here. A name the library doesn't export leaves
                // its pointer at IntPtr.Zero, and GetFunction reports that only when the function
                // is called.
                if (hLIBFT4222 != IntPtr.Zero)
                {
                    // Load function pointers for LIBFT4222.DLL
                    pFT4222_UnInitialize = GetProcAddress(hLIBFT4222, "FT4222_UnInitialize");
                    pFT4222_SetClock = GetProcAddress(hLIBFT4222, "FT4222_SetClock");
                    pFT4222_GetClock = GetProcAddress(hLIBFT4222, "FT4222_GetClock");
                    pFT4222_SetSuspendOut = GetProcAddress(hLIBFT4222, "FT4222_SetSuspendOut");
                    pFT4222_SetWakeUpInterrupt = GetProcAddress(hLIBFT4222, "FT4222_SetWakeUpInterrupt");
                    pFT4222_SetInterruptTrigger = GetProcAddress(hLIBFT4222, "FT4222_SetInterruptTrigger");
                    pFT4222_GetMaxTransferSize = GetProcAddress(hLIBFT4222, "FT4222_GetMaxTransferSize");
                    pFT4222_SetEventNotification = GetProcAddress(hLIBFT4222, "FT4222_SetEventNotification");
                    pFT4222_GetVersion = GetProcAddress(hLIBFT4222, "FT4222_GetVersion");
                    pFT4222_SPIMaster_Init = GetProcAddress(hLIBFT4222, "FT4222_SPIMaster_Init");
                    pFT4222_SPIMaster_SetLines = GetProcAddress(hLIBFT4222, "FT4222_SPIMaster_SetLines");
                    pFT4222_SPIMaster_SetDrivingStrength = GetProcAddress(hLIBFT4222, "FT4222_SPIMaster_SetDrivingStrength");
                    pFT4222_SPIMaster_SingleRead = GetProcAddress(hLIBFT4222, "FT4222_SPIMaster_SingleRead");
                    pFT4222_SPIMaster_SingleWrite = GetProcAddress(hLIBFT4222, "FT4222_SPIMaster_SingleWrite");
                    pFT4222_SPIMaster_SingleReadWrite = GetProcAddress(hLIBFT4222, "FT4222_SPIMaster_SingleReadWrite");
                    pFT4222_SPIMaster_MultiReadWrite = GetProcAddress(hLIBFT4222, "FT4222_SPIMaster_MultiReadWrite");
                    pFT4222_SPISlave_Init = GetProcAddress(hLIBFT4222, "FT4222_SPISlave_Init");
                    pFT4222_SPISlave_GetRxStatus = GetProcAddress(hLIBFT4222, "FT4222_SPISlave_GetRxStatus");
                    pFT4222_SPISlave_Read = GetProcAddress(hLIBFT4222, "FT4222_SPISlave_Read");
                    pFT4222_SPISlave_Write = GetProcAddress(hLIBFT4222, "FT4222_SPISlave_Write");
                    pFT4222_SPI_ResetTransaction = GetProcAddress(hLIBFT4222, "FT4222_SPI_ResetTransaction");
                    pFT4222_SPI_Reset = GetProcAddress(hLIBFT4222, "FT4222_SPI_Reset");
                    pFT4222_I2CMaster_Init = GetProcAddress(hLIBFT4222, "FT4222_I2CMaster_Init");
                    pFT4222_I2CMaster_Read = GetProcAddress(hLIBFT4222, "FT4222_I2CMaster_Read");
                    pFT4222_I2CMaster_Write = GetProcAddress(hLIBFT4222, "FT4222_I2CMaster_Write");
                    pFT4222_I2CMaster_Reset = GetProcAddress(hLIBFT4222, "FT4222_I2CMaster_Reset");
                    pFT4222_I2CMaster_GetStatus = GetProcAddress(hLIBFT4222, "FT4222_I2CMaster_GetStatus");
                    pFT4222_I2CSlave_Init = GetProcAddress(hLIBFT4222, "FT4222_I2CSlave_Init");
                    pFT4222_I2CSlave_GetAddress = GetProcAddress(hLIBFT4222, "FT4222_I2CSlave_GetAddress");
                    pFT4222_I2CSlave_SetAddress = GetProcAddress(hLIBFT4222, "FT4222_I2CSlave_SetAddress");
                    pFT4222_I2CSlave_GetRxStatus = GetProcAddress(hLIBFT4222, "FT4222_I2CSlave_GetRxStatus");
                    pFT4222_I2CSlave_Read = GetProcAddress(hLIBFT4222, "FT4222_I2CSlave_Read");
                    pFT4222_I2CSlave_Write = GetProcAddress(hLIBFT4222, "FT4222_I2CSlave_Write");
                    pFT4222_I2CSlave_Reset = GetProcAddress(hLIBFT4222, "FT4222_I2CSlave_Reset");
                    pFT4222_GPIO_Init = GetProcAddress(hLIBFT4222, "FT4222_GPIO_Init");
                    pFT4222_GPIO_Read = GetProcAddress(hLIBFT4222, "FT4222_GPIO_Read");
                    pFT4222_GPIO_Write = GetProcAddress(hLIBFT4222, "FT4222_GPIO_Write");
                    pFT4222_GPIO_SetInputTrigger = GetProcAddress(hLIBFT4222, "FT4222_GPIO_SetInputTrigger");
                    pFT4222_GPIO_GetTriggerStatus = GetProcAddress(hLIBFT4222, "FT4222_GPIO_GetTriggerStatus");
                    pFT4222_GPIO_ReadTriggerQueue = GetProcAddress(hLIBFT4222, "FT4222_GPIO_ReadTriggerQueue");
                }
                else
                {
                    MessageBox.Show("Failed to load LIBFT4222.DLL.  Are the FTDI drivers installed?");
                }
            }
        }

        /// <summary>
        /// FT4222 class destructor.
        /// </summary>
        ~FT4222()
        {
            // Free the library.
            FreeLibrary(hLIBFT4222);
            // The cached function pointers point into the freed library and are not valid once it
            // is unloaded.
            hLIBFT4222 = IntPtr.Zero;
        }

        #region Private functions

        /// <summary>
        /// Retrieves a delegate for a native function.
        /// </summary>
        /// <typeparam name="T">Type to cast the function pointer to.</typeparam>
        /// <param name="funcName">Name of the function to create a delegate for (used for error display).</param>
        /// <param name="pFunc">Pointer to the native function.</param>
        /// <returns>Delegate for the native function, or null.</returns>
        private T GetFunction<T>(string funcName, IntPtr pFunc) where T : class
        {
            T tFunc = null;

            // Both the helper library and an open device handle from the base class are required.
            // If either is zero the result is null with no message, and the caller returns
            // FT4222_OTHER_ERROR.
            if ((hLIBFT4222 != IntPtr.Zero) && (ftHandle != IntPtr.Zero))
            {
                if (pFunc != IntPtr.Zero)
                {
                    // A new delegate is built on every call. Its signature must match the native
                    // function exactly, because GetDelegateForFunctionPointer cannot check
                    // parameter types or order.
                    tFunc = Marshal.GetDelegateForFunctionPointer(pFunc, typeof(T)) as T;
                }
                else
                {
                    // This message appears on every call to an export that wasn't found, since its
                    // pointer stays zero for the life of the object.
                    MessageBox.Show(String.Format("Failed to load function {0}.", funcName));
                }
            }

            return tFunc;
        }

        /// <summary>
        /// Creates a delegate for a native function, then calls the native function for the provided
        /// lambda function.
        /// </summary>
        /// <typeparam name="T">Type to cast the function pointer to.</typeparam>
        /// <param name="funcName">Name of the function to create a delegate for (used for error display).</param>
        /// <param name="pFunc">Pointer to the native function.</param>
        /// <param name="funcCall">Lambda function delegate to call with the native function pointer delegate.</param>
        /// <returns>FT4222_STATUS code</returns>
        private FT4222_STATUS CallFunction<T>(string funcName, IntPtr pFunc, Func<T, FT4222_STATUS> funcCall) where T : class
        {
            // FT4222_OTHER_ERROR is also the result when no delegate is available. A caller
            // therefore cannot tell a missing library, an unopened device or a missing export from
            // that native error.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            T func = GetFunction<T>(funcName, pFunc);

            if (func != null)
            {
                // Call the lambda function with the delegate
                ftStatus = funcCall(func);
            }

            return ftStatus;
        }
        #endregion

        #region Public functions

        #region FT4222

        /// <summary>
        /// Unintializes the FT4222
        /// </summary>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS UnInitialize()
        {
            return CallFunction<tFT4222_UnInitialize>("FT4222_UnInitialize", pFT4222_UnInitialize, f => f(ftHandle));
        }

        /// <summary>
        /// Sets the FT4222 clock rate.
        /// </summary>
        /// <param name="clk">Desired clock rate.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SetClock(FT4222_ClockRate clk)
        {
            return CallFunction<tFT4222_SetClock>("FT4222_SetClock", pFT4222_SetClock, f => f(ftHandle, clk));
        }

        /// <summary>
        /// Gets the current FT4222 clock rate.
        /// </summary>
        /// <param name="pClk">Reference to put the clock rate in.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS GetClock(ref FT4222_ClockRate pClk)
        {
            // This calls the delegate directly instead of going through CallFunction, because a
            // lambda cannot capture a ref parameter. The native function writes the rate straight
            // into pClk, which keeps its prior value when the delegate is unavailable.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_GetClock func = GetFunction<tFT4222_GetClock>("FT4222_GetClock", pFT4222_GetClock);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, ref pClk);
            }

            return ftStatus;            
        }

        /// <summary>
        /// Enables/Disables USB Suspend Out pad.
        /// </summary>
        /// <param name="enable">True to enable, False to disable.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SetSuspendOut(bool enable)
        {
            return CallFunction<tFT4222_SetSuspendOut>("FT4222_SetSuspendOut", pFT4222_SetSuspendOut, f => f(ftHandle, enable));
        }

        /// <summary>
        /// Enable/Disable wake up interrupt feature.
        /// </summary>
        /// <param name="enable">Desired state of the interrupt.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SetWakeUpInterrupt(bool enable)
        {
            return CallFunction<tFT4222_SetWakeUpInterrupt>("FT4222_SetWakeUpInterrupt", pFT4222_SetWakeUpInterrupt, f => f(ftHandle, enable));
        }

        /// <summary>
        /// Sets up the interrupt triggering condition.
        /// </summary>
        /// <param name="trigger">The type of event that triggers the interrupt.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SetInterruptTrigger(GPIO_Trigger trigger)
        {
            return CallFunction<tFT4222_SetInterruptTrigger>("FT4222_SetInterruptTrigger", pFT4222_SetInterruptTrigger, f => f(ftHandle, trigger));
        }

        /// <summary>
        /// Gets the maximum size in bytes for each read/write in different interfaces.
        /// </summary>
        /// <param name="pMaxSize">Max transfer size.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS GetMaxTransferSize(ref UInt16 pMaxSize)
        {
            // Called directly because pMaxSize is ref. It stays unchanged when the delegate is
            // unavailable.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_GetMaxTransferSize func = GetFunction<tFT4222_GetMaxTransferSize>("FT4222_GetMaxTransferSize", pFT4222_GetMaxTransferSize);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, ref pMaxSize);
            }

            return ftStatus;
        }

        /// <summary>
        /// Configure device event notification.
        /// </summary>
        /// <param name="dwEventMask">Conditions that cause the handle to be signalled.</param>
        /// <param name="pvArg">Event notification handle.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SetEventNotification(FT4222_EVENT dwEventMask, EventWaitHandle pvArg)
        {
            // pvArg is dereferenced only inside the lambda, so a null pvArg throws only when the
            // native function is available. The mask is cast to uint to match the delegate's
            // 32-bit parameter.
            return CallFunction<tFT4222_SetEventNotification>("FT4222_SetEventNotification", pFT4222_SetEventNotification, f => f(ftHandle, (uint)dwEventMask, pvArg.SafeWaitHandle));
        }

        /// <summary>
        /// Gets the chip and C++ library version.
        /// </summary>
        /// <param name="pVersion">Version number of the C++ library and chip.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS GetVersion(ref FT4222_Version pVersion)
        {
            // FT4222_Version must keep its packed 8-byte layout, because native code writes into
            // it through the ref.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_GetVersion func = GetFunction<tFT4222_GetVersion>("FT4222_GetVersion", pFT4222_GetVersion);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, ref pVersion);
            }

            return ftStatus;
        }

        #endregion

        #region FT4222_SPIMaster

        /// <summary>
        /// Initializes FT4222 as SPI master.
        /// </summary>
        /// <param name="ioLine">Select MOSI and MISO in half-duplex mode.</param>
        /// <param name="clock">SPI master clock.</param>
        /// <param name="cpol">Clock polarity.</param>
        /// <param name="cpha">Clock phase.</param>
        /// <param name="ssoMap">SSO select. Bit 4 to bit 1 control signal SSO4..SSO1</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPIMaster_Init(FT4222_SPIMode ioLine, FT4222_SPIClock clock, FT4222_SPICPOL cpol, FT4222_SPICPHA cpha, byte ssoMap)
        {
            return CallFunction<tFT4222_SPIMaster_Init>("FT4222_SPIMaster_Init", pFT4222_SPIMaster_Init, f => f(ftHandle, ioLine, clock, cpol, cpha, ssoMap));
        }

        /// <summary>
        /// Sets SPI line mode.
        /// </summary>
        /// <param name="spiMode">Desired SPI mode.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPIMaster_SetLines(FT4222_SPIMode spiMode)
        {
            return CallFunction<tFT4222_SPIMaster_SetLines>("FT4222_SPIMaster_SetLines", pFT4222_SPIMaster_SetLines, f => f(ftHandle, spiMode));
        }

        /// <summary>
        /// Sets SPI bus drive current.
        /// </summary>
        /// <param name="clkStrength">Drive current for the CLK pin.</param>
        /// <param name="ioStrength">Drive current for the IO pins.</param>
        /// <param name="ssoStrength">Driver current for the SSO pins.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPIMaster_SetDrivingStrength(SPI_DrivingStrength clkStrength, SPI_DrivingStrength ioStrength, SPI_DrivingStrength ssoStrength)
        {
            return CallFunction<tFT4222_SPIMaster_SetDrivingStrength>("FT4222_SPIMaster_SetDrivingStrength", pFT4222_SPIMaster_SetDrivingStrength, f => f(ftHandle, clkStrength, ioStrength, ssoStrength));
        }

        /// <summary>
        /// Reads data from SPI slave.
        /// </summary>
        /// <param name="buffer">Buffer with data to read.</param>
        /// <param name="bytesToRead">The size of the data to be read.</param>
        /// <param name="sizeOfRead">The size of actual data successfully read.</param>
        /// <param name="isEndTransaction">True to de-assert CS (end of transaction), False to only assert CS.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPIMaster_SingleRead(byte[] buffer, UInt16 bytesToRead, ref UInt16 sizeOfRead, bool isEndTransaction)
        {
            // buffer is passed as a pointer to its first element and pinned for the call, so the
            // native side writes into it directly. It must hold at least bytesToRead bytes,
            // because its length isn't checked here. A null array reaches native code as a null
            // pointer.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_SPIMaster_SingleRead func = GetFunction<tFT4222_SPIMaster_SingleRead>("FT4222_SPIMaster_SingleRead", pFT4222_SPIMaster_SingleRead);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, buffer, bytesToRead, ref sizeOfRead, isEndTransaction);
            }

            return ftStatus;
        }

        /// <summary>
        /// Transmits data to SPI slave.
        /// </summary>
        /// <param name="buffer">Buffer containing data to write.</param>
        /// <param name="bytesToWrite">The size of the data to be written.</param>
        /// <param name="sizeTransferred">The size of the actual data successfully transferred.</param>
        /// <param name="isEndTransaction">True to de-assert CS (end of transaction), False to only assert CS.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPIMaster_SingleWrite(byte[] buffer, UInt16 bytesToWrite, ref UInt16 sizeTransferred, bool isEndTransaction)
        {
            // buffer must hold at least bytesToWrite bytes, because only the pointer and count
            // reach native code. sizeTransferred is written by native code and keeps its prior
            // value on failure.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_SPIMaster_SingleWrite func = GetFunction<tFT4222_SPIMaster_SingleWrite>("FT4222_SPIMaster_SingleWrite", pFT4222_SPIMaster_SingleWrite);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, buffer, bytesToWrite, ref sizeTransferred, isEndTransaction);
            }

            return ftStatus;
        }

        /// <summary>
        /// Reads and writes data to SPI slave.
        /// </summary>
        /// <param name="readBuffer">Pointer to a buffer for the read data.</param>
        /// <param name="writeBuffer">Pointer to a buffer containing data to write.</param>
        /// <param name="sizeToTransfer">The size of the data to be transferred.</param>
        /// <param name="sizeTransferred">The size of the actual data that was successfully transferred.</param>
        /// <param name="isEndTransaction">Specifies whether an end of SPI transaction.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPIMaster_SingleReadWrite(byte[] readBuffer, byte[] writeBuffer, UInt16 sizeToTransfer, ref UInt16 sizeTransferred, bool isEndTransaction)
        {
            // Both arrays must hold at least sizeToTransfer bytes. readBuffer is pinned, so the
            // native side fills it in place.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_SPIMaster_SingleReadWrite func = GetFunction<tFT4222_SPIMaster_SingleReadWrite>("FT4222_SPIMaster_SingleReadWrite", pFT4222_SPIMaster_SingleReadWrite);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, readBuffer, writeBuffer, sizeToTransfer, ref sizeTransferred, isEndTransaction);
            }

            return ftStatus;
        }

        /// <summary>
        /// Reads and writes data to SPI slave.
        /// </summary>
        /// <param name="readBuffer">Buffer to hold the read data.</param>
        /// <param name="writeBuffer">Buffer to hold the write data.</param>
        /// <param name="singleWriteBytes">Bytes for single write.  Passed in dummy clock cycles.</param>
        /// <param name="multiWriteBytes">Bytes for multi write.</param>
        /// <param name="multiReadBytes">Bytes to read.</param>
        /// <param name="sizeOfRead">Number of bytes read.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPIMaster_MultiReadWrite(byte[] readBuffer, byte[] writeBuffer, byte singleWriteBytes, UInt16 multiWriteBytes, UInt16 multiReadBytes, ref UInt32 sizeOfRead)
        {
            // sizeOfRead is 32 bits here, unlike the 16-bit counts of the single-transfer methods.
            // singleWriteBytes is a byte, so that phase is limited to 255.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_SPIMaster_MultiReadWrite func = GetFunction<tFT4222_SPIMaster_MultiReadWrite>("FT4222_SPIMaster_MultiReadWrite", pFT4222_SPIMaster_MultiReadWrite);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, readBuffer, writeBuffer, singleWriteBytes, multiWriteBytes, multiReadBytes, ref sizeOfRead);
            }

            return ftStatus;
        }
        #endregion

        #region FT4222_SPISlave

        /// <summary>
        /// Initializes FT4222 as SPI slave.
        /// </summary>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPISlave_Init()
        {
            return CallFunction<tFT4222_SPISlave_Init>("FT4222_SPISlave_Init", pFT4222_SPISlave_Init, f => f(ftHandle));
        }

        /// <summary>
        /// Gets SPI slave RX buffer status.
        /// </summary>
        /// <param name="pRxSize">Buffer to get the amount of data in the RX buffer.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPISlave_GetRxStatus(ref UInt16 pRxSize)
        {
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_SPISlave_GetRxStatus func = GetFunction<tFT4222_SPISlave_GetRxStatus>("FT4222_SPISlave_GetRxStatus", pFT4222_SPISlave_GetRxStatus);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, ref pRxSize);
            }

            return ftStatus;
        }

        /// <summary>
        /// Receives data from SPI master.
        /// </summary>
        /// <param name="buffer">Buffer to hold the data received.</param>
        /// <param name="bytesToRead">The size of the data to be read</param>
        /// <param name="sizeOfRead">The size of the actual data successfully read.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPISlave_Read(byte[] buffer, UInt16 bytesToRead, ref UInt16 sizeOfRead)
        {
            // buffer must hold at least bytesToRead bytes. Calling SPISlave_GetRxStatus first
            // gives the amount waiting.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_SPISlave_Read func = GetFunction<tFT4222_SPISlave_Read>("FT4222_SPISlave_Read", pFT4222_SPISlave_Read);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, buffer, bytesToRead, ref sizeOfRead);
            }

            return ftStatus;
        }

        /// <summary>
        /// Sends data to SPI master.
        /// </summary>
        /// <param name="buffer">Buffer containing the data to send.</param>
        /// <param name="bytesToWrite">The size of the data to write.</param>
        /// <param name="sizeTransferred">The size of the actual data successfully transferred.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPISlave_Write(byte[] buffer, UInt16 bytesToWrite, ref UInt16 sizeTransferred)
        {
            // buffer must hold at least bytesToWrite bytes, because its length isn't passed to
            // native code.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_SPISlave_Write func = GetFunction<tFT4222_SPISlave_Write>("FT4222_SPISlave_Write", pFT4222_SPISlave_Write);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, buffer, bytesToWrite, ref sizeTransferred);
            }

            return ftStatus;
        }

        /// <summary>
        /// Resets the specified SPI transaction.
        /// </summary>
        /// <param name="spiIdx">SPI transaction number.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPI_ResetTransaction(Byte spiIdx)
        {
            return CallFunction<tFT4222_SPI_ResetTransaction>("FT4222_SPI_ResetTransaction", pFT4222_SPI_ResetTransaction, f => f(ftHandle, spiIdx));
        }

        /// <summary>
        /// Resets the SPI function (include master and slave modes).
        /// </summary>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS SPI_Reset()
        {
            return CallFunction<tFT4222_SPI_Reset>("FT4222_SPI_Reset", pFT4222_SPI_Reset, f => f(ftHandle));
        }

        #endregion

        #region FT4222_I2CMaster

        /// <summary>
        /// Initializes FT4222 as I2C master.
        /// </summary>
        /// <param name="kbps">Desired clock rate in kilobits per second.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CMaster_Init(UInt32 kbps)
        {
            // kbps goes to the native function unchanged, with no range check or timing conversion
            // here.
            return CallFunction<tFT4222_I2CMaster_Init>("FT4222_I2CMaster_Init", pFT4222_I2CMaster_Init, f => f(ftHandle, kbps));
        }

        /// <summary>
        /// Builds an I2C timing byte from a rate in kbps. The low bits hold a rounded divider minus
        /// one, and bits 7-6 select the speed band. Subtraction binds tighter than |, so the OR
        /// applies after the 1 is taken off. For 400 kbps, DivRound(10000, 400) = 25, minus 1 is
        /// 24, and OR 0xC0 gives 0xD8. For 3400 kbps, DivRound(10000, 3400) = 3, minus 1 is 2, and
        /// OR 0x80 gives 0x82. From 156 to 1000 kbps the divider part runs from 63 down to 9, so it
        /// stays below bit 6 and doesn't overlap the band bits.
        /// </summary>
        private byte GetTimingByte(uint kbps)
        {
            // Rates outside 60 to 3400 kbps are replaced by 100 kbps. The recursive call always
            // ends, because 100 lies inside the range.
            if ((kbps < 60) || (kbps > 3400))
            {
                return GetTimingByte(100);
            }

            // Normal mode covers 60 to 155 kbps and yields 124 down to 47. For example, 100 kbps
            // gives DivRound(7500, 100) = 75, minus 1 = 74.
            if (kbps <= 155)
            {
                // Normal mode
                return (byte)(DivRound(7500, kbps) - 1);
            }
            else if (kbps <= 1000)
            {
                // Fast or fast-mode+
                return (byte)(DivRound(10000, kbps) - 1 | 0xC0); // Bits 7-6 must be 11 for Fast-mode+
            }
            else
            {
                // High speed
                return (byte)(DivRound(10000, kbps) - 1 | 0x80); // Bits 7-6 must be 10 for High speed
            }
        }

        /// <summary>
        /// Integer division rounded to the nearest whole number, with halves rounding up.
        /// DivRound(7500, 100) = (7500 + 50) / 100 = 75, and DivRound(10000, 3400) = 11700 / 3400 =
        /// 3. d must be nonzero. The byte cast keeps only the low 8 bits, so n / d must stay at 255
        /// or below. GetTimingByte's range check ensures this: its largest case is 7530 / 60 = 125.
        /// </summary>
        private byte DivRound(uint n, uint d)
        {
            return (byte)(((n) + (d) / 2) / d);
        }

        /// <summary>
        /// Reads data from I2C slave.
        /// </summary>
        /// <param name="slaveAddress">Address of I2C slave device.</param>
        /// <param name="buffer">Buffer to hold the read data.</param>
        /// <param name="bytesToRead">The size of the data to be read.</param>
        /// <param name="sizeTransferred">The size of the data that was successfully read.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CMaster_Read(UInt16 slaveAddress, byte[] buffer, UInt16 bytesToRead, ref UInt16 sizeTransferred)
        {
            // buffer must hold at least bytesToRead bytes. slaveAddress is 16 bits here, while the
            // slave-side address methods use a byte.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_I2CMaster_Read func = GetFunction<tFT4222_I2CMaster_Read>("FT4222_I2CMaster_Read", pFT4222_I2CMaster_Read);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, slaveAddress, buffer, bytesToRead, ref sizeTransferred);
            }

            return ftStatus;
        }

        /// <summary>
        /// Sends data to I2C slave.
        /// </summary>
        /// <param name="slaveAddress">Address of I2C slave device.</param>
        /// <param name="buffer">Buffer containing the data to send.</param>
        /// <param name="bytesToWrite">The size of the data to write.</param>
        /// <param name="sizeTransferred">The size of the actual data successfully transferred.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CMaster_Write(UInt16 slaveAddress, byte[] buffer, UInt16 bytesToWrite, ref UInt16 sizeTransferred)
        {
            // buffer must hold at least bytesToWrite bytes. A NACK from the slave can be read
            // afterwards through I2CMaster_GetStatus.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_I2CMaster_Write func = GetFunction<tFT4222_I2CMaster_Write>("FT4222_I2CMaster_Write", pFT4222_I2CMaster_Write);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, slaveAddress, buffer, bytesToWrite, ref sizeTransferred);
            }

            return ftStatus;
        }

        /// <summary>
        /// Resets the I2C controller.
        /// </summary>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CMaster_Reset()
        {
            return CallFunction<tFT4222_I2CMaster_Reset>("FT4222_I2CMaster_Reset", pFT4222_I2CMaster_Reset, f => f(ftHandle));
        }

        /// <summary>
        /// Gets I2C bus status.  This is also how to get the I2C NACKs from the I2C slave
        /// </summary>
        /// <param name="controllerStatus">I2C bus status.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CMaster_GetStatus(ref FT4222_CONTROLLER_STATUS controllerStatus)
        {
            // controllerStatus is a byte-sized flag set written by native code. It keeps its prior
            // value when the delegate is unavailable.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_I2CMaster_GetStatus func = GetFunction<tFT4222_I2CMaster_GetStatus>("FT4222_I2CMaster_GetStatus", pFT4222_I2CMaster_GetStatus);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, ref controllerStatus);
            }

            return ftStatus;
        }

        #endregion

        #region FT4222_I2CSlave

        /// <summary>
        /// Initializes FT4222 as I2C slave.
        /// </summary>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CSlave_Init()
        {
            return CallFunction<tFT4222_I2CSlave_Init>("FT4222_I2CSlave_Init", pFT4222_I2CSlave_Init, f => f(ftHandle));
        }

        /// <summary>
        /// Gets the I2C slave address of FT4222.
        /// </summary>
        /// <param name="pAddr">I2C slave address.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CSlave_GetAddress(ref byte pAddr)
        {
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_I2CSlave_GetAddress func = GetFunction<tFT4222_I2CSlave_GetAddress>("FT4222_I2CSlave_GetAddress", pFT4222_I2CSlave_GetAddress);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, ref pAddr);
            }

            return ftStatus;
        }

        /// <summary>
        /// Sets the I2C slave address of FT4222.
        /// </summary>
        /// <param name="addr">I2C slave address.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CSlave_SetAddress(byte addr)
        {
            return CallFunction<tFT4222_I2CSlave_SetAddress>("FT4222_I2CSlave_SetAddress", pFT4222_I2CSlave_SetAddress, f => f(ftHandle, addr));
        }

        /// <summary>
        /// Gets the I2C slave RX buffer status.
        /// </summary>
        /// <param name="pRxSize">Buffer to hold the I2C RX buffer status.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CSlave_GetRxStatus(ref UInt16 pRxSize)
        {
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_I2CSlave_GetRxStatus func = GetFunction<tFT4222_I2CSlave_GetRxStatus>("FT4222_I2CSlave_GetRxStatus", pFT4222_I2CSlave_GetRxStatus);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, ref pRxSize);
            }

            return ftStatus;
        }

        /// <summary>
        /// Receives data from I2C master.
        /// </summary>
        /// <param name="buffer">Buffer to hold the read data.</param>
        /// <param name="bytesToRead">The size of the data to be read.</param>
        /// <param name="sizeTransferred">The size of the actual data successfully read.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CSlave_Read(byte[] buffer, UInt16 bytesToRead, ref UInt16 sizeTransferred)
        {
            // buffer must hold at least bytesToRead bytes. I2CSlave_GetRxStatus reports how many
            // are waiting.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_I2CSlave_Read func = GetFunction<tFT4222_I2CSlave_Read>("FT4222_I2CSlave_Read", pFT4222_I2CSlave_Read);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, buffer, bytesToRead, ref sizeTransferred);
            }

            return ftStatus;
        }

        /// <summary>
        /// Sends data to I2C master.
        /// </summary>
        /// <param name="buffer">Buffer to hold the data to send.</param>
        /// <param name="bytesToWrite">The size of the data to be written.</param>
        /// <param name="sizeTransferred">The size of the actual data that was successfully transferred.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CSlave_Write(byte[] buffer, UInt16 bytesToWrite, ref UInt16 sizeTransferred)
        {
            // buffer must hold at least bytesToWrite bytes, because its length isn't passed to
            // native code.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_I2CSlave_Write func = GetFunction<tFT4222_I2CSlave_Write>("FT4222_I2CSlave_Write", pFT4222_I2CSlave_Write);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, buffer, bytesToWrite, ref sizeTransferred);
            }

            return ftStatus;
        }

        /// <summary>
        /// Resets the I2C slave controller.
        /// </summary>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS I2CSlave_Reset()
        {
            return CallFunction<tFT4222_I2CSlave_Reset>("FT4222_I2CSlave_Reset", pFT4222_I2CSlave_Reset, f => f(ftHandle));
        }
        #endregion

        #region FT4222_GPIO

        /// <summary>
        /// Configures GPIO in/out direction.
        /// </summary>
        /// <param name="gpioDir">Direction array for GPIOs.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS GPIO_Init(GPIO_Dir[] gpioDir)
        {
            // The array is passed as a pointer to its first element, with int-sized entries. Its
            // length isn't passed, so it must have at least as many entries as the native function
            // reads.
            return CallFunction<tFT4222_GPIO_Init>("FT4222_GPIO_Init", pFT4222_GPIO_Init, f => f(ftHandle, gpioDir));
        }

        /// <summary>
        /// Reads GPIO level on specified I/O line.
        /// </summary>
        /// <param name="portNum">The I/O line number.</param>
        /// <param name="pValue">The read value from the specified I/O line.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS GPIO_Read(GPIO_Port portNum, ref bool pValue)
        {
            // Called directly because pValue is ref. It keeps its prior value when the delegate is
            // unavailable.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_GPIO_Read func = GetFunction<tFT4222_GPIO_Read>("FT4222_GPIO_Read", pFT4222_GPIO_Read);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, portNum, ref pValue);
            }

            return ftStatus;
        }

        /// <summary>
        /// Sets GPIO to logic low or high level.
        /// </summary>
        /// <param name="portNum">The I/O line number.</param>
        /// <param name="bValue">The value to be set for the specified I/O line.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS GPIO_Write(GPIO_Port portNum, bool bValue)
        {
            return CallFunction<tFT4222_GPIO_Write>("FT4222_GPIO_Write", pFT4222_GPIO_Write, f => f(ftHandle, portNum, bValue));
        }

        /// <summary>
        /// Sets the trigger condition of specified input GPIO port.
        /// </summary>
        /// <param name="portNum">The input mode GPIO port number.</param>
        /// <param name="trigger">Event trigger condition for the specified GPIO port.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS GPIO_SetInputTrigger(GPIO_Port portNum, GPIO_Trigger trigger)
        {
            return CallFunction<tFT4222_GPIO_SetInputTrigger>("FT4222_GPIO_SetInputTrigger", pFT4222_GPIO_SetInputTrigger, f => f(ftHandle, portNum, trigger));            
        }

        /// <summary>
        /// Gets the queue status of specified GPIO port.
        /// </summary>
        /// <param name="portNum">The input mode GPIO port number.</param>
        /// <param name="pQueueSize">The size of the queue for the specified GPIO port.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS GPIO_GetTriggerStatus(GPIO_Port portNum, ref UInt16 pQueueSize)
        {
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_GPIO_GetTriggerStatus func = GetFunction<tFT4222_GPIO_GetTriggerStatus>("FT4222_GPIO_GetTriggerStatus", pFT4222_GPIO_GetTriggerStatus);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, portNum, ref pQueueSize);
            }

            return ftStatus;
        }

        /// <summary>
        /// Reads the queue data of specified GPIO port.
        /// </summary>
        /// <param name="portNum">The input mode GPIO port number.</param>
        /// <param name="events">Array to hold the event data from the specified GPIO port.</param>
        /// <param name="readSize">The number of events to be read.</param>
        /// <param name="sizeOfRead">The number of events actually read.</param>
        /// <returns>FT4222_STATUS code</returns>
        public FT4222_STATUS GPIO_ReadTriggerQueue(GPIO_Port portNum, GPIO_Trigger[] events, UInt16 readSize, ref UInt16 sizeOfRead)
        {
            // events must hold at least readSize entries. The native side fills the pinned array
            // and reports the count in sizeOfRead.
            FT4222_STATUS ftStatus = FT4222_STATUS.FT4222_OTHER_ERROR;

            // Load the function for the function pointer
            tFT4222_GPIO_ReadTriggerQueue func = GetFunction<tFT4222_GPIO_ReadTriggerQueue>("FT4222_GPIO_ReadTriggerQueue", pFT4222_GPIO_ReadTriggerQueue);

            if (func != null)
            {
                // Call the native function through the delegate
                ftStatus = func(ftHandle, portNum, events, readSize, ref sizeOfRead);
            }

            return ftStatus;
        }
        #endregion

        #region Function delegates

        /// <summary>
        /// Every delegate uses Cdecl to match the native exports. A wrong calling convention
        /// unbalances the stack on 32-bit builds. Parameter types, sizes and order must match the
        /// native prototypes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_GPIO_GetTriggerStatus(IntPtr ftHandle, GPIO_Port portNum, ref UInt16 pQueueSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_GPIO_Init(IntPtr ftHandle, GPIO_Dir[] gpioDir);
        /// <summary>
        /// ref bool is marshaled as a 4-byte Win32 BOOL by default, so the native out-parameter
        /// must be 32 bits wide.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_GPIO_Read(IntPtr ftHandle, GPIO_Port portNum, ref bool pValue);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_GPIO_ReadTriggerQueue(IntPtr ftHandle, GPIO_Port portNum, GPIO_Trigger[] events, UInt16 readSize, ref UInt16 sizeOfRead);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_GPIO_SetInputTrigger(IntPtr ftHandle, GPIO_Port portNum, GPIO_Trigger trigger);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_GPIO_Write(IntPtr ftHandle, GPIO_Port portNum, bool bValue);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_GetClock(IntPtr ftHandle, ref FT4222_ClockRate pClk);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_GetMaxTransferSize(IntPtr ftHandle, ref UInt16 pMaxSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_GetVersion(IntPtr ftHandle, ref FT4222_Version pVersion);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CMaster_GetStatus(IntPtr ftHandle, ref FT4222_CONTROLLER_STATUS controllerStatus);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CMaster_Init(IntPtr ftHandle, UInt32 kbps);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CMaster_Read(IntPtr ftHandle, UInt16 slaveAddress, byte[] buffer, UInt16 bytesToRead, ref UInt16 sizeTransferred);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CMaster_Reset(IntPtr ftHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CMaster_Write(IntPtr ftHandle, UInt16 slaveAddress, byte[] buffer, UInt16 bytesToWrite, ref UInt16 sizeTransferred);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CSlave_GetAddress(IntPtr ftHandle, ref byte pAddr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CSlave_GetRxStatus(IntPtr ftHandle, ref UInt16 pRxSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CSlave_Init(IntPtr ftHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CSlave_Read(IntPtr ftHandle, byte[] buffer, UInt16 bytesToRead, ref UInt16 sizeTransferred);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CSlave_Reset(IntPtr ftHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CSlave_SetAddress(IntPtr ftHandle, byte pAddr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_I2CSlave_Write(IntPtr ftHandle, byte[] buffer, UInt16 bytesToWrite, ref UInt16 sizeTransferred);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPIMaster_Init(IntPtr ftHandle, FT4222_SPIMode ioLine, FT4222_SPIClock clock, FT4222_SPICPOL cpol, FT4222_SPICPHA cpha, byte ssoMap);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPIMaster_MultiReadWrite(IntPtr ftHandle, byte[] readBuffer, byte[] writeBuffer, byte singleWriteBytes, UInt16 multiWriteBytes, UInt16 multiReadBytes, ref UInt32 sizeOfRead);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPIMaster_SetDrivingStrength(IntPtr ftHandle, SPI_DrivingStrength clkStrength, SPI_DrivingStrength ioStrength, SPI_DrivingStrength ssoStrength);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPIMaster_SetLines(IntPtr ftHandle, FT4222_SPIMode spiMode);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPIMaster_SingleRead(IntPtr ftHandle, byte[] buffer, UInt16 bytesToRead, ref UInt16 sizeOfRead, bool isEndTransaction);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPIMaster_SingleReadWrite(IntPtr ftHandle, byte[] readBuffer, byte[] writeBuffer, UInt16 sizeToTransfer, ref UInt16 sizeTransferred, bool isEndTransaction);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPIMaster_SingleWrite(IntPtr ftHandle, byte[] buffer, UInt16 bytesToWrite, ref UInt16 sizeTransferred, bool isEndTransaction);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPISlave_GetRxStatus(IntPtr ftHandle, ref UInt16 pRxSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPISlave_Init(IntPtr ftHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPISlave_Read(IntPtr ftHandle, byte[] buffer, UInt16 bytesToRead, ref UInt16 sizeOfRead);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPISlave_Write(IntPtr ftHandle, byte[] buffer, UInt16 bytesToWrite, ref UInt16 sizeTransferred);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPI_Reset(IntPtr ftHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SPI_ResetTransaction(IntPtr ftHandle, byte spiIdx);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SetClock(IntPtr ftHandle, FT4222_ClockRate clk);
        /// <summary>
        /// A SafeHandle parameter is marshaled as the raw OS handle. The marshaler raises its
        /// reference count for the duration of the call, so the handle cannot be closed mid-call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SetEventNotification(IntPtr ftHandle, UInt32 mask, SafeHandle pvArg);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SetInterruptTrigger(IntPtr ftHandle, GPIO_Trigger trigger);
        /// <summary>
        /// bool parameters are marshaled as 4-byte Win32 BOOL values by default.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SetSuspendOut(IntPtr ftHandle, bool enable);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_SetWakeUpInterrupt(IntPtr ftHandle, bool enable);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate FT4222_STATUS tFT4222_UnInitialize(IntPtr ftHandle);

        #endregion

        #region Public Enumerations

        /// <summary>
        /// FT4222 status codes.
        /// </summary>
        public enum FT4222_STATUS
        {
            /// <summary>
            /// Values 0 to 19 are implicit, so inserting or reordering a member shifts every later
            /// one. Native return values are read straight into this enum and must line up.
            /// FT4222_OTHER_ERROR is 18.
            /// </summary>
            FT4222_OK,
            FT4222_INVALID_HANDLE,
            FT4222_DEVICE_NOT_FOUND,
            FT4222_DEVICE_NOT_OPENED,
            FT4222_IO_ERROR,
            FT4222_INSUFFICIENT_RESOURCES,
            FT4222_INVALID_PARAMETER,
            FT4222_INVALID_BAUD_RATE,
            FT4222_DEVICE_NOT_OPENED_FOR_ERASE,
            FT4222_DEVICE_NOT_OPENED_FOR_WRITE,
            FT4222_FAILED_TO_WRITE_DEVICE,
            FT4222_EEPROM_READ_FAILED,
            FT4222_EEPROM_WRITE_FAILED,
            FT4222_EEPROM_ERASE_FAILED,
            FT4222_EEPROM_NOT_PRESENT,
            FT4222_EEPROM_NOT_PROGRAMMED,
            FT4222_INVALID_ARGS,
            FT4222_NOT_SUPPORTED,
            FT4222_OTHER_ERROR,
            FT4222_DEVICE_LIST_NOT_READY,
            /// <summary>
            /// Codes from 1000 up are set explicitly and don't depend on the members above.
            /// </summary>
            FT4222_DEVICE_NOT_SUPPORTED = 1000,
            FT4222_CLK_NOT_SUPPORTED = 1001,
            FT4222_VENDER_CMD_NOT_SUPPORTED = 1002,
            FT4222_IS_NOT_SPI_MODE = 1003,
            FT4222_IS_NOT_I2C_MODE = 1004,
            FT4222_IS_NOT_SPI_SINGLE_MODE = 1005,
            FT4222_IS_NOT_SPI_MULTI_MODE = 1006,
            FT4222_WRONG_I2C_ADDR = 1007,
            FT4222_INVAILD_FUNCTION = 1008,
            FT4222_INVALID_POINTER = 1009,
            FT4222_EXCEEDED_MAX_TRANSFER_SIZE = 1010,
            FT4222_FAILED_TO_READ_DEVICE = 1011,
            FT4222_I2C_NOT_SUPPORTED_IN_THIS_MODE = 1012,
            FT4222_GPIO_NOT_SUPPORTED_IN_THIS_MODE = 1013,
            FT4222_GPIO_EXCEEDED_MAX_PORTNUM = 1014,
            FT4222_GPIO_WRITE_NOT_SUPPORTED = 1015,
            FT4222_GPIO_PULLUP_INVALID_IN_INPUTMODE = 1016,
            FT4222_GPIO_PULLDOWN_INVALID_IN_INPUTMODE = 1017,
            FT4222_GPIO_OPENDRAIN_INVALID_IN_OUTPUTMODE = 1018,
            FT4222_INTERRUPT_NOT_SUPPORTED = 1019,
            FT4222_GPIO_INPUT_NOT_SUPPORTED = 1020,
            FT4222_EVENT_NOT_SUPPORTED = 1021,
        };

        /// <summary>
        /// FT4222 function mode settings.
        /// </summary>
        public enum FT4222_FUNCTION
        {
            /// <summary>
            /// Numbering starts at 1, not 0.
            /// </summary>
            FT4222_I2C_MASTER = 1,
            FT4222_I2C_SLAVE,
            FT4222_SPI_MASTER,
            FT4222_SPI_SLAVE,
        };

        /// <summary>
        /// FT4222 clock rates.
        /// </summary>
        public enum FT4222_ClockRate
        {
            /// <summary>
            /// Values aren't in frequency order (SYS_CLK_24 is 1, SYS_CLK_80 is 3), so compare
            /// members rather than their numbers.
            /// </summary>
            SYS_CLK_60 = 0,
            SYS_CLK_24 = 1,
            SYS_CLK_48 = 2,
            SYS_CLK_80 = 3,
        };

        /// <summary>
        /// FT4222 SPI line modes.
        /// </summary>
        public enum FT4222_SPIMode 
        {
            /// <summary>
            /// Each value equals the number of data lines; 3 isn't defined.
            /// </summary>
            SPI_IO_NONE = 0,
            SPI_IO_SINGLE = 1,
            SPI_IO_DUAL = 2,
            SPI_IO_QUAD = 4,
        };

        /// <summary>
        /// FT4222 SPI clock sources.
        /// </summary>
        public enum FT4222_SPIClock
        {
            /// <summary>
            /// For CLK_DIV_n, a value k gives a divisor of 2 to the power k. For example,
            /// CLK_DIV_16 = 4 and 2^4 = 16. CLK_NONE (0) names no divisor.
            /// </summary>
            CLK_NONE = 0,
            CLK_DIV_2 = 1,
            CLK_DIV_4 = 2,
            CLK_DIV_8 = 3,
            CLK_DIV_16 = 4,
            CLK_DIV_32 = 5,
            CLK_DIV_64 = 6,
            CLK_DIV_128 = 7,
            CLK_DIV_256 = 8,
            CLK_DIV_512 = 9,
        };

        /// <summary>
        /// FT4222 SPI clock polarity.
        /// </summary>
        public enum FT4222_SPICPOL 
        {
            CLK_ACTIVE_LOW = 0,
            CLK_ACTIVE_HIGH = 1,
        };

        /// <summary>
        /// FT4222 SPI clock phases.
        /// </summary>
        public enum FT4222_SPICPHA 
        {
            CLK_LEADING = 0,
            CLK_TRAILING = 1,
        };

        /// <summary>
        /// FT4222 GPIO directions.
        /// </summary>
        public enum GPIO_Dir 
        {
            GPIO_OUTPUT = 0,
            GPIO_INPUT = 1,
        };

        /// <summary>
        /// FT4222 GPIO ports.
        /// </summary>
        public enum GPIO_Port 
        {
            /// <summary>
            /// Ports are numbered 0 to 3 and are passed as int-sized values to the GPIO functions.
            /// </summary>
            GPIO_PORT0 = 0,
            GPIO_PORT1,
            GPIO_PORT2,
            GPIO_PORT3,
        };

        /// <summary>
        /// FT4222 output triggers.
        /// </summary>
        public enum GPIO_Output :int 
        {
            GPIO_OUTPUT_LOW = 0,
            GPIO_OUTPUT_HIGH = 1,
        };

        /// <summary>
        /// FT4222 input triggers.
        /// </summary>
        [FlagsAttribute]
        public enum GPIO_Trigger :int 
        {
            /// <summary>
            /// Each condition has its own bit, so combinations such as RISING | FALLING = 3 can be
            /// represented.
            /// </summary>
            GPIO_TRIGGER_RISING = 1,
            GPIO_TRIGGER_FALLING = 2,
            GPIO_TRIGGER_LEVEL_HIGH = 4,
            GPIO_TRIGGER_LEVEL_LOW = 8,
        };

        /// <summary>
        /// FT4222 event triggers.
        /// </summary>
        [FlagsAttribute]
        public enum FT4222_EVENT :uint
        {
            /// <summary>
            /// Passed to native code as a 32-bit mask. Further event bits would be ORed into it.
            /// </summary>
            RXCHAR = 8
        };

        /// <summary>
        /// SPI master drive current options.
        /// </summary>
        public enum SPI_DrivingStrength 
        {
            DS_4MA = 0,
            DS_8MA = 1,
            DS_12MA = 2,
            DS_16MA = 3,
        };

        /// <summary>
        /// Returned by I2CMaster_GetStatus as a single byte. Address and data NACKs are reported
        /// through these bits.
        /// </summary>
        [FlagsAttribute]
        public enum FT4222_CONTROLLER_STATUS : byte
        {
            /// <summary>
            /// Bit 0x80 has no member, so test flags individually with &amp; rather than
            /// comparing the whole byte.
            /// </summary>
            I2CM_CONTROLLER_BUSY = 0x01, // I2C master controller is busy
            I2CM_ERROR = 0x02, //Composite error flag, it suggests one or more error conditions have been detected
            I2CM_ADDRESS_NACK = 0x04, // I2C master got NACK for address
            I2CM_DATA_NACK = 0x08, //I2C master got NACK for data
            I2CM_ARB_LOST = 0x10, //I2C master lost arbitration control over the bus
            I2CM_IDLE = 0x20, //I2C master controller is idle
            I2CM_BUS_BUSY = 0x40 // I2C bus is busy
        };

        #endregion

        #region Public Structures
        /// <summary>
        /// Pack = 1 with two 32-bit fields gives an 8-byte layout with no padding. Field order and
        /// size must match what the native GetVersion writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FT4222_Version 
        {
            uint chipVersion;
            uint dllVersion;
        }
        #endregion

        #endregion
    }

}
