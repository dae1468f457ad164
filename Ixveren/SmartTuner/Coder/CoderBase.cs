/*
 * Gives optic coders a shared base, leaving connection, configuration, power control and raw
 * register transfers to subclasses. A caller takes exclusive use of a coder through Request or
 * RequestAutoRelease, which wait on a one-slot semaphore, call Connect when not Connected and call
 * Configure until Configured is set. Release disconnects and then frees the semaphore. Subclasses
 * register slots through AddSlot, and PagedRead and PagedWrite split a register range into
 * page-sized chunks for coder-specific delegates. The LogRead and LogWrite helpers write one debug
 * line per transfer.
 */
using Ixveren.Common;
using Ixveren.Common.USB;
using Ixveren.SmartTuner.Optic;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using System.Collections.Generic;

namespace Ixveren.SmartTuner.Coder
{
    public abstract class CoderBase : ICoder
    {
        /// <summary>
        /// The logger for this class.
        /// </summary>
        protected readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);

        protected DateTime ConnectTime;

        /// <summary>
        /// Guards exclusive use of the coder: a count of 1 means free and 0 means a caller holds
        /// it, from Request until Release.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private bool _Attached;

        /// <summary>
        /// Holds every slot passed to AddSlot, in the order added; slotsByForm holds the same slots
        /// grouped by OpticForm.
        /// </summary>
        protected List<ISlot> slots = new List<ISlot>();
        protected Dictionary<OpticForm, List<ISlot>> slotsByForm = new Dictionary<OpticForm, List<ISlot>>();

        public abstract string CoderType { get; }

        public string InstanceID { get; protected set; }

        public string SerialNumber { get; protected set; }

        public abstract Task<IEnumerable<ISlot>> DetectOptics();

        /// <summary>
        /// Only a change from true to false runs OnDetach; writing the same value again, or setting
        /// true, runs no hook.
        /// </summary>
        public virtual bool Attached
        {
            get => _Attached;
            set
            {
                if (_Attached != value)
                {
                    _Attached = value;
                    if (!value) // detach
                        OnDetach();
                }
            }
        }

        /// <summary>
        /// Without an override this get-only property stays false, so Request would call Connect on
        /// every acquisition.
        /// </summary>
        public virtual bool Connected { get; }

        public abstract bool GetPower(ISlot slot);

        public abstract Task SetPower(ISlot slot, bool power);

        protected abstract Task SetPowerAllOff();

        public abstract Task SetTxEnabled(ISlot slot, bool enabled);

        /// <summary>
        /// Request reads this flag, and OnDetach clears it, so the first configuring Request after
        /// a detach calls Configure again.
        /// </summary>
        protected bool Configured { get; set; }

        /// <summary>
        /// Read from the coder.
        /// </summary>
        /// <param name="slot">The optic slot to read from.</param>
        /// <param name="device">The I2C device on the optic to read from.</param>
        /// <param name="addr">The memory address in the device to read from.</param>
        /// <param name="regCount">The number of registers to read.</param>
        /// <param name="bytesPerReg">The number of bytes per register to read.</param>
        /// <returns>The regsitters and number of bytes per register.</returns>
        public abstract Task<RegArray> Read(CommTarget commTarget,
                                            ISlot slot,
                                            I2CAddr device,
                                            int? addr,
                                            int regCount,
                                            int bytesPerReg,
                                            bool silentFail = false);

        /// <summary>
        /// Write to the coder.
        /// </summary>
        /// <param name="slot">The optic slot to write to.</param>
        /// <param name="device">The I2C device on the optic to write to.</param>
        /// <param name="data">The array of registers to write, including the bytes per register.</param>
        /// <param name="ignoreNack">Whether to ignore a NACK response.</param>
        public abstract Task<bool> Write(CommTarget commTarget,
                                         ISlot slot,
                                         I2CAddr device,
                                         int? addr,
                                         RegArray data,
                                         bool ignoreNack = false,
                                         bool silentFail = false);

        public abstract Task SetStatus(CoderStatus status);

        protected CoderBase(Device device)
        {
            this.InstanceID = device.InstanceID;
            log = LogManager.GetLogger(this.GetType());
        }

        /// <summary>
        /// Adds the slot to both collections and creates the per-form list for the first slot of a
        /// form; adding the same slot twice lists it twice in each.
        /// </summary>
        protected void AddSlot(ISlot slot)
        {
            slots.Add(slot);
            if (!slotsByForm.ContainsKey(slot.Form))
                slotsByForm[slot.Form] = new List<ISlot>();
            slotsByForm[slot.Form].Add(slot);
        }

        public async Task Request()
        {
            await Request(configureIfNeeded: true);
        }

        /// <summary>
        /// On success the semaphore stays taken, and the caller must call Release, directly or
        /// through AutoRelease. If Connect or Configure throws, the semaphore is released before
        /// rethrowing, so a failed request leaves the coder free. Concurrent callers wait in
        /// WaitAsync until the holder releases.
        /// </summary>
        protected async Task Request(bool configureIfNeeded)
        {
            // If not connected when requested, connect and configure
            await semaphore.WaitAsync();
            try
            {
                if (!Connected)
                    await Connect();
                if (configureIfNeeded && !Configured)
                    await Configure();
            }
            catch (Exception)
            {
                semaphore.Release();
                throw;
            }
        }

        public async Task<AutoRelease> RequestAutoRelease()
        {
            await Request();
            return new AutoRelease(this);
        }

        protected async Task<AutoRelease> RequestAutoRelease(bool configureIfNeeded)
        {
            await Request(configureIfNeeded);
            return new AutoRelease(this);
        }

        /// <summary>
        /// A CurrentCount of 0 means the coder is held; otherwise the call does nothing, so an
        /// extra Release can't raise the count above one. The semaphore is freed in a continuation
        /// that runs after Disconnect ends, whether it faulted or not, so a waiting Request can't
        /// start mid-disconnect. This method returns before that happens.
        /// </summary>
        public void Release()
        {
            // Attempt to release the coder and also to disconnect if previously connected
            if (semaphore.CurrentCount == 0)
            {
                Disconnect().ContinueWith(t => semaphore.Release()); // continuation runs on thread pool
            }
        }

        /// <summary>
        /// Skips a detached coder, and requests without configuring because only power is changed.
        /// Every exception is swallowed, so AllPowerOff in CoderController can await many coders
        /// together without one failure faulting the combined task.
        /// </summary>
        public async Task TryForcePowerOff()
        {
            try
            {
                if (Attached)
                    using (await RequestAutoRelease(configureIfNeeded: false))
                        await SetPowerAllOff();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// RequestAutoRelease returns this handle. Because the coder reference is nulled under a
        /// lock, Dispose releases the coder at most once, even on repeated or concurrent calls.
        /// </summary>
        public class AutoRelease : IDisposable
        {
            private readonly object lockObj = new object();
            private ICoder coder;

            public AutoRelease(ICoder coder)
            {
                this.coder = coder;
            }

            public void Dispose()
            {
                lock (lockObj)
                {
                    if (coder != null)
                    {
                        coder.Release();
                        coder = null;
                    }
                }
            }
        }

        /// <summary>
        /// Reads zero registers with no address and no failure logging every 50 ms, until a read
        /// returns something other than RegArray.ERROR or msTimeout passes. The method returns
        /// whatever PollUntil reports.
        /// </summary>
        public virtual async Task<bool> AckPoll(CommTarget commTarget, ISlot slot, I2CAddr device, int msTimeout)
        {
            return await Polling.PollUntil(
                async t => RegArray.ERROR != await Read(commTarget, slot, device, null, 0, 1, silentFail: true),
                msTimeout,
                msPollInterval: 50);
        }

        /// <summary>
        /// Resetting Configured makes the next configuring Request call Configure once the coder is
        /// attached again.
        /// </summary>
        protected virtual void OnDetach()
        {
            Configured = false;
        }

        /// <summary>
        /// Performs a page-by-page read operation.
        /// </summary>
        /// <param name="startAddr">The first register to read.</param>
        /// <param name="addrLength">The total regsitter count to read.</param>
        /// <param name="pageAddrSize">The maximum number of registers per page.</param>
        /// <param name="alignPages">Whether to align page boundaries to match address ranges.</param>
        /// <param name="bytesPerReg">The number of bytes per register.</param>
        /// <param name="readOperation">The coder-specific read delegate for each page.</param>
        /// <returns>The register array of the given range of registers and given number of bytes per register.</returns>
        protected async Task<RegArray> PagedRead(int? startAddr,
                                                 int addrLength,
                                                 int? pageAddrSize,
                                                 bool alignPages,
                                                 int bytesPerReg,
                                                 Func<int?, int, byte[], int, Task> readOperation)
        {
            // A single buffer holds the whole range, and each page's delegate fills it at the byte
            // offset passed as the fourth argument.
            var readBuffer = new byte[addrLength * bytesPerReg];
            // A null page size means no paging limit; dividing int.MaxValue by bytesPerReg keeps a
            // page's byte count within int, and Math.Max forces at least one register per page.
            pageAddrSize = Math.Max(1, pageAddrSize ?? int.MaxValue / bytesPerReg);
            int chunkAddrSize = 1;
            // The addr == 0 test makes the first pass run even when addrLength is 0 and the start
            // is null or 0, so the delegate is called once with a count of 0. Example: start 0x12,
            // length 10, page 8, aligned: the first chunk is min(10, 8 - 2) = 6 registers at 0x12,
            // then min(4, 8) = 4 at 0x18, written at buffer offset 6 * bytesPerReg.
            for (var addr = startAddr ?? 0; addr == 0 || addr < (startAddr ?? 0) + addrLength; addr += Math.Max(1, chunkAddrSize))
            {
                chunkAddrSize = Math.Min(((startAddr ?? 0) + addrLength) - addr,
                                         pageAddrSize.Value - (alignPages ? addr % pageAddrSize.Value : 0));

                // A null start stays null for the delegate, while buffer offsets are still counted
                // from 0.
                await readOperation(startAddr != null ? (int?)addr : null,
                                    chunkAddrSize,
                                    readBuffer,
                                    (addr - (startAddr ?? 0)) * bytesPerReg);
            }

            return new RegArray(bytesPerReg, readBuffer);
        }

        /// <summary>
        /// Performs a page-by-page write operation.
        /// </summary>
        /// <param name="startAddr">The first register address to write.</param>
        /// <param name="writeData">The data to write.</param>
        /// <param name="pageAddrSize">The maximum number of registers per page.</param>
        /// <param name="alignPages">Whether to align page boundaries to match address ranges.</param>
        /// <param name="bytesPerReg">The number of bytes per register.</param>
        /// <param name="writeOperation">The coder-specific write delegate for each page.</param>
        /// <returns>Whether the last page written succeeded; writing stops at the first failed page.</returns>
        protected async Task<bool> PagedWrite(int? startAddr,
                                              RegArray writeData,
                                              int? pageAddrSize,
                                              bool alignPages,
                                              int bytesPerReg,
                                              Func<int?, byte[], Task<bool>> writeOperation)
        {
            // A null RegArray is replaced with RegArray.EMPTY before its RegisterCount is used.
            writeData = writeData ?? RegArray.EMPTY;
            pageAddrSize = Math.Max(1, pageAddrSize ?? int.MaxValue / bytesPerReg);
            int chunkRegCount = 1;
            bool result = true;
            // Because && binds tighter than ||, the loop runs while addr == 0, or while addr is
            // inside the range and the last page succeeded, so a false result ends it after that
            // page. Example: start 0x10, 20 registers, page 8, aligned: pages of 8, 8 and 4
            // registers at 0x10, 0x18 and 0x20.
            for (var addr = startAddr ?? 0; addr == 0 || addr < (startAddr ?? 0) + writeData.RegisterCount && result; addr += Math.Max(1, chunkRegCount))
            {
                chunkRegCount = Math.Min(((startAddr ?? 0) + writeData.RegisterCount) - addr,
                                         pageAddrSize.Value - (alignPages ? addr % pageAddrSize.Value : 0));

                // Unlike PagedRead, the delegate always gets addr as a value, counted from 0 when
                // startAddr is null. The data passed is the chunk of writeData at register offset
                // addr - start, chunkRegCount registers long.
                result = await writeOperation(addr,
                                              writeData.ToByteArray(bytesPerReg, addr - (startAddr ?? 0), chunkRegCount));
            }

            return result;
        }

        protected void LogRead(CommTarget commTarget, I2CAddr device, int? addr, int bytesPerReg, int regCount, Exception ex)
        {
            LogRead(commTarget, device, addr, bytesPerReg, regCount, null, ex);
        }

        protected void LogRead(CommTarget commTarget, I2CAddr device, int? addr, RegArray result)
        {
            LogRead(commTarget, device, addr, result.BytesPerRegister, result.RegisterCount, result, null);
        }

        /// <summary>
        /// Builds the line only when debug logging is on. An exception shows as its type and
        /// message, otherwise the result's text is shown; the bytes-per-register tag appears only
        /// when that value isn't 1. Example: addr 0x10 with 4 registers logs the range 10-13, one
        /// register logs a single address, and a null addr logs no address column.
        /// </summary>
        private void LogRead(CommTarget commTarget, I2CAddr device, int? addr, int bytesPerReg, int regCount, RegArray result, Exception ex)
        {
            if (log.IsDebugEnabled)
            {
                var resultOrErrorMessage = ex != null ? ex.GetType().ToString() + ": " + ex.Message : result.ToString();
                var bytesPerRegString = 1 == bytesPerReg ? "" : $"[{bytesPerReg} B/reg]";
                var deviceString = device != null ? $"{device.AddressBytes.ByteArrayToHex()}:" : "";
                if (addr == null)
                {
                    log.DebugFormat("[{0}:RECV] {1}       {2}",
                        commTarget.GetStringValue(),
                        deviceString,
                        resultOrErrorMessage);
                }
                else
                {
                    var lastAddr = addr.Value + regCount - 1;
                    if (lastAddr == addr.Value)
                    {
                        log.DebugFormat("[{0}:RECV] {1}{2:X2}    {4} {5}",
                            commTarget.GetStringValue(),
                            deviceString,
                            addr,
                            lastAddr,
                            bytesPerRegString,
                            resultOrErrorMessage);
                    }
                    else
                    {
                        log.DebugFormat("[{0}:RECV] {1}{2:X2}-{3:X2}{4}  {5}",
                            commTarget.GetStringValue(),
                            deviceString,
                            addr,
                            lastAddr,
                            bytesPerRegString,
                            resultOrErrorMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same layout as LogRead, tagged SEND, but chooses the single-address form when
        /// RegisterCount is 0 or 1.
        /// </summary>
        protected void LogWrite(CommTarget commTarget, I2CAddr device, int? addr, RegArray data, Exception ex = null)
        {
            if (log.IsDebugEnabled)
            {
                var resultOrErrorMessage = ex != null ? ex.GetType().ToString() + ": " + ex.Message : data.ToString();
                var bytesPerRegString = 1 == data.BytesPerRegister ? "" : $"[{data.BytesPerRegister} B/reg]";
                var deviceString = device != null ? $"{device.AddressBytes.ByteArrayToHex()}:" : "";
                if (addr == null)
                {
                    log.DebugFormat("[{0}:SEND] {1}       {2}",
                        commTarget.GetStringValue(),
                        deviceString,
                        resultOrErrorMessage);
                }
                else
                {
                    var lastAddr = addr.Value + data.RegisterCount - 1;
                    if (data.RegisterCount <= 1)
                    {
                        log.DebugFormat("[{0}:SEND] {1}{2:X2}    {4} {5}",
                            commTarget.GetStringValue(),
                            deviceString,
                            addr,
                            lastAddr,
                            bytesPerRegString,
                            resultOrErrorMessage);
                    }
                    else
                    {
                        log.DebugFormat("[{0}:SEND] {1}{2:X2}-{3:X2}{4}  {5}",
                            commTarget.GetStringValue(),
                            deviceString,
                            addr,
                            lastAddr,
                            bytesPerRegString,
                            resultOrErrorMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Either hands the exception back or throws it, depending on doReturn; when doReturn is
        /// false the method never returns normally.
        /// </summary>
        protected Exception ReturnOrThrow(bool doReturn, Exception ex)
        {
            if (doReturn)
                return ex;
            else
                throw ex;
        }

        protected abstract Task Connect();
        protected abstract Task Disconnect();
        protected abstract Task Configure();
        /// <summary>
        /// CoderSlot doesn't override Equals, so two instances compare by reference in hash sets
        /// such as CoderController's filled-slot sets.
        /// </summary>
        protected class CoderSlot : ISlot
        {
            public ICoder Coder { get; set; }
            public OpticForm Form { get; set; }

            public CoderSlot()
            {
            }
        }
    }
}
