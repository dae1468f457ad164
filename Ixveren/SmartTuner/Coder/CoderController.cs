/*
 * Keeps one process-wide registry of coders, keyed by USB device instance ID. The registry is
 * filled from the current devices at Initialize and updated from device added and removed events.
 * SetAttached changes a coder's attached state and raises CoderAttached, or CoderDetached with
 * OpticRemoved for the slots still filled. While DetectOptics is true, one background worker polls
 * each attached coder, compares its filled slots with the previous pass and raises OpticInserted
 * and OpticRemoved. TxEnabled changes are pushed to every filled slot on the thread pool.
 */
using Ixveren.Common;
using Ixveren.Common.USB;
using System.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Ixveren.SmartTuner.Coder
{
    public class CoderController
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Lazy creates the single instance on the first read of Instance; the constructor is
        /// private.
        /// </summary>
        private static readonly Lazy<CoderController> instance = new Lazy<CoderController>(() => new CoderController());

        private readonly object lockObj = new object();
        // Concurrent, since USB events, the detection worker and the TX worker use them at once.
        private ConcurrentDictionary<string, ICoder> instanceIDToCoder = new ConcurrentDictionary<string, ICoder>();
        /// <summary>
        /// Holds the instance IDs of USB devices that matched no known coder, so later add events
        /// skip them. Non-USB devices, and devices whose coder creation threw, aren't recorded and
        /// are tried again.
        /// </summary>
        private HashSet<string> nonCoderDevices = new HashSet<string>();
        /// <summary>
        /// Holds each coder's last filled-slot set. An entry exists from TryAddCoder until detach,
        /// and the worker replaces a coder's whole set each pass rather than editing it.
        /// </summary>
        private ConcurrentDictionary<ICoder, HashSet<ISlot>> slotsFilledByCoder = new ConcurrentDictionary<ICoder, HashSet<ISlot>>();

        private bool _DetectOptics;
        private bool _TxEnabled;
        /// <summary>
        /// Starts at 0, and each attach and each stop releases it once, waking a worker that paused
        /// with no coders. Leftover counts only cause one more pass of the loop.
        /// </summary>
        private readonly SemaphoreSlim resumeDetectOpticsWork = new SemaphoreSlim(0);
        /// <summary>
        /// Lets at most one detection worker run at a time; a worker started by toggling the flag
        /// waits here until the previous one exits.
        /// </summary>
        private readonly SemaphoreSlim detectOpticsWorker = new SemaphoreSlim(1, 1);

        public static CoderController Instance => instance.Value;

        public bool DetectOptics
        {
            get => _DetectOptics;
            set
            {
                lock (lockObj)
                {
                    if (_DetectOptics != value)
                    {
                        _DetectOptics = value;
                        // Setting true starts a new worker once the last one has left, or leaves
                        // that one running if it sees the flag set again; setting false wakes a
                        // worker paused on the semaphore so it can see the flag and leave.
                        if (value) // start work
                            Task.Run(async () =>
                            {
                                await detectOpticsWorker.WaitAsync();
                                try { await DetectOpticsWork(); }
                                finally { detectOpticsWorker.Release(); }
                            });
                        else // stop work
                            resumeDetectOpticsWork.Release();
                    }
                }
            }
        }

        public bool TxEnabled
        {
            get => _TxEnabled;
            set
            {
                lock (lockObj)
                {
                    if (_TxEnabled != value)
                    {
                        _TxEnabled = value;
                        // Runs on the thread pool and reads _TxEnabled when it runs, so after
                        // quick toggles every run applies whatever value is current then.
                        Task.Run(SetTxEnabled);
                    }
                }
            }
        }

        /// <summary>
        /// Each event starts with a logging handler, so every raise is logged even when nothing
        /// else subscribes.
        /// </summary>
        public event CoderDetectionEventHandler CoderAttached = (s, e) => { log.InfoFormat("Coder attached: {0} #{1}", e.Coder.CoderType, e.Coder.SerialNumber); };
        public event CoderDetectionEventHandler CoderDetached = (s, e) => { log.InfoFormat("Coder detached: {0} #{1}", e.Coder.CoderType, e.Coder.SerialNumber); };
        public event OpticDetectionEventHandler OpticInserted = (s, e) => { log.InfoFormat("Optic inserted: {0} #{1} ({2}) {3}", e.Slot.Coder.CoderType, e.Slot.Coder.SerialNumber, e.FilledSlots.Count(), e.Slot.Form); };
        public event OpticDetectionEventHandler OpticRemoved = (s, e) => { log.InfoFormat("Optic removed: {0} #{1} ({2}) {3}", e.Slot.Coder.CoderType, e.Slot.Coder.SerialNumber, e.FilledSlots.Count(), e.Slot.Form); };

        public delegate void CoderDetectionEventHandler(object sender, CoderDetectionEventArgs e);

        public class CoderDetectionEventArgs : EventArgs
        {
            public static readonly CoderDetectionEventArgs NONE = new CoderDetectionEventArgs
            {
                Coder = null,
                AttachedCoders = new List<ICoder>(),
            };

            public ICoder Coder;
            public List<ICoder> AttachedCoders;
        }

        public delegate void OpticDetectionEventHandler(object sender, OpticDetectionEventArgs e);

        public class OpticDetectionEventArgs : EventArgs
        {
            public ISlot Slot;
            public HashSet<ISlot> FilledSlots;
        }

        /// <summary>
        /// A shared empty set, passed as FilledSlots when a detached coder's slots are reported
        /// removed.
        /// </summary>
        private static readonly HashSet<ISlot> NO_SLOTS = new HashSet<ISlot>();

        private CoderController()
        {
        }

        public IEnumerable<ICoder> GetAttachedCoders()
        {
            // Filters on Attached, so a coder still in the map but not attached is left out.
            return instanceIDToCoder.Values.Where(c => c.Attached);
        }

        /// <summary>
        /// Adds existing devices first, one at a time, then subscribes to the device events for
        /// later changes.
        /// </summary>
        public async Task Initialize()
        {
            log.Debug("Initializing CoderController");
            var devices = DeviceController.Instance.GetCurrentDevices();
            foreach (var device in devices)
            {
                log.DebugFormat("Found device {0}", device.InstanceID);
                await TryAddCoder(device);
            }
            log.Debug("Done Initializing CoderController");

            DeviceController.Instance.USBDeviceAdded += OnUSBDeviceAdded;
            DeviceController.Instance.USBDeviceRemoved += OnUSBDeviceRemoved;
        }

        public async Task AllPowerOff()
        {
            // Powers off all attached coders at once; TryForcePowerOff swallows its own errors, so
            // WhenAll completes after every attempt.
            await Task.WhenAll(GetAttachedCoders().Select(c => c.TryForcePowerOff()).ToArray());
        }

        /// <summary>
        /// The filled-slot entry must exist before SetAttached, because attaching wakes the worker
        /// and detaching reads that entry. Returns null when the device isn't a supported coder.
        /// </summary>
        private async Task<ICoder> TryAddCoder(Ixveren.Common.USB.Device dev)
        {
            var coder = await CreateCoderFromDevice(dev);
            if (coder != null)
            {
                this.instanceIDToCoder[dev.InstanceID] = coder;
                this.slotsFilledByCoder[coder] = new HashSet<ISlot>();
                SetAttached(coder, nowAttached: true);
            }
            return coder;
        }

        /// <summary>
        /// Chooses the coder class from fixed USB vendor and product pairs. A USB device matching
        /// none of them is remembered in nonCoderDevices. If Create throws, the error is logged and
        /// null is returned without remembering the device.
        /// </summary>
        private async Task<ICoder> CreateCoderFromDevice(Ixveren.Common.USB.Device dev)
        {
            ICoder coder = null;
            try
            {
                if (dev.IsUSBDevice)
                {
                    if (0x0403 == dev.USBVendorID
                        && 0x601C == dev.USBProductID)
                    {
                        coder = await SmartCoder.Create(dev);
                    }
                    else if (0x10C4 == dev.USBVendorID
                        && 0x8468 == dev.USBProductID)
                    {
                        coder = await SmartCoderPlus.Create(dev);
                    }
                    else if (SmartCoder2.EXPECTED_USB_VENDOR == dev.USBVendorID
                        && SmartCoder2.EXPECTED_USB_PRODUCT == dev.USBProductID)
                    {
                        coder = await SmartCoder2.Create(dev);
                    }
                    else
                    {
                        nonCoderDevices.Add(dev.InstanceID);
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("Could not create a coder for {0}: {1}", dev.InstanceID, ex.Message);
            }
            return coder;
        }

        /// <summary>
        /// Does nothing for null or an unchanged state. attachedCoders is read after the flag
        /// changes, so the list in the attach event includes the coder and the list in the detach
        /// event doesn't. On detach the coder leaves both maps, so a later add event for that
        /// device builds a new coder through TryAddCoder.
        /// </summary>
        private void SetAttached(ICoder coder, bool nowAttached)
        {
            if (coder != null && coder.Attached != nowAttached)
            {
                coder.Attached = nowAttached;
                var attachedCoders = GetAttachedCoders().ToList();
                if (nowAttached)
                {
                    resumeDetectOpticsWork.Release();
                    CoderAttached?.Invoke(this, new CoderDetectionEventArgs { Coder = coder, AttachedCoders = attachedCoders });
                }
                else // doDetach, no longer attached
                {
                    // Any slots still filled are now missing
                    foreach (var slot in slotsFilledByCoder[coder])
                        OpticRemoved?.Invoke(this, new OpticDetectionEventArgs { Slot = slot, FilledSlots = NO_SLOTS });

                    instanceIDToCoder.TryRemove(coder.InstanceID, out _);
                    slotsFilledByCoder.TryRemove(coder, out _);
                    CoderDetached?.Invoke(this, new CoderDetectionEventArgs { Coder = coder, AttachedCoders = attachedCoders });
                }
            }
        }

        private async Task DetectOpticsWork()
        {
            log.Debug("Optic detection starting");
            // DetectOptics is checked again between coders and slots, so a stop takes effect
            // within the current pass.
            while (DetectOptics) // detection loop
            {
                var attachedCoders = GetAttachedCoders().ToList();
                if (attachedCoders.Count == 0)
                {
                    // Pause while there are no attached coders
                    log.Debug("Optic detection pausing");
                    // Woken by a coder attaching or by DetectOptics being set false, which the
                    // while condition then sees.
                    await resumeDetectOpticsWork.WaitAsync();
                    if (DetectOptics)
                        log.Debug("Optic detection resuming");
                }
                else
                {
                    foreach (var coder in attachedCoders) // coder loop
                    {
                        if (DetectOptics == false)
                            break;
                        // A coder listed above may detach during the pass, and it is skipped then.
                        if (coder.Attached)
                        {
                            // Captured before the new detection result replaces the set, so it can
                            // be compared against the old one; a coder detached meanwhile is skipped.
                            if (!slotsFilledByCoder.TryGetValue(coder, out var previousSlotsFilled))
                                continue;
                            // Any failure for one coder, including a failed request, is swallowed,
                            // so detection goes on with the next coder and the next pass.
                            try
                            {
                                // Optics may be removed while coder is held, must update after it is released
                                using (await coder.RequestAutoRelease())
                                {
                                    // Detect the optics in the coder and raise events if anything changed
                                    slotsFilledByCoder[coder] = new HashSet<ISlot>(await coder.DetectOptics());

                                    // Example: filled slots {A, B} become {B, C}, so A is powered
                                    // off and reported removed, C is reported inserted and B
                                    // raises nothing. Matching uses the slots' own equality.
                                    foreach (var slot in previousSlotsFilled)
                                    {
                                        if (DetectOptics == false)
                                            break;
                                        if (slotsFilledByCoder[coder].Contains(slot) == false)
                                        {
                                            // Power to an emptied slot is cut before its removal
                                            // is reported.
                                            await coder.SetPower(slot, false);
                                            OpticRemoved?.Invoke(this, new OpticDetectionEventArgs { Slot = slot, FilledSlots = slotsFilledByCoder[coder] });
                                        }
                                    }

                                    foreach (var slot in slotsFilledByCoder[coder])
                                    {
                                        if (DetectOptics == false)
                                            break;
                                        if (previousSlotsFilled.Contains(slot) == false)
                                        {
                                            OpticInserted?.Invoke(this, new OpticDetectionEventArgs { Slot = slot, FilledSlots = slotsFilledByCoder[coder] });
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // The 500 ms delay is skipped once detection is stopping, so the loop exits
                    // without waiting.
                    if (DetectOptics) // After detecting prior to releasing
                        await Task.Delay(500);
                }
            }
            log.Debug("Optic detection stopping");
        }

        /// <summary>
        /// For each attached coder with filled slots, holds the coder and sets TX and power of
        /// every filled slot to the current flag; a coder with no filled slots isn't requested. An
        /// exception from one coder ends the run before the remaining coders.
        /// </summary>
        private async Task SetTxEnabled()
        {
            foreach (var coder in GetAttachedCoders())
            {
                if (slotsFilledByCoder.TryGetValue(coder, out var filledSlots) && filledSlots.Any())
                {
                    using (await coder.RequestAutoRelease())
                    {
                        foreach (var slot in filledSlots)
                        {
                            await coder.SetTxEnabled(slot, this._TxEnabled);
                            await coder.SetPower(slot, this._TxEnabled);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A known instance ID is attached again, and SetAttached ignores a coder that is already
        /// attached. An unknown ID is tried as a new coder unless it was already found not to be
        /// one.
        /// </summary>
        private async void OnUSBDeviceAdded(object sender, Ixveren.Common.USB.DeviceMonitor.DeviceMonitorEventArgs e)
        {
            if (instanceIDToCoder.ContainsKey(e.Device.InstanceID))
            {
                SetAttached(instanceIDToCoder[e.Device.InstanceID], nowAttached: true);
            }
            else
            {
                if (!nonCoderDevices.Contains(e.Device.InstanceID))
                {
                    await TryAddCoder(e.Device);
                }
            }
        }

        /// <summary>
        /// Unknown devices are ignored; a known coder is detached, which also raises OpticRemoved
        /// for its filled slots.
        /// </summary>
        private void OnUSBDeviceRemoved(object sender, Ixveren.Common.USB.DeviceMonitor.DeviceMonitorEventArgs e)
        {
            if (instanceIDToCoder.ContainsKey(e.Device.InstanceID))
            {
                SetAttached(instanceIDToCoder[e.Device.InstanceID], nowAttached: false);
            }
        }
    }
}
