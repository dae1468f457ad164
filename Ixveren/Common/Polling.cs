using log4net;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Ixveren.Common
{

    /// <summary>
    /// Timed polling helpers; every variant ends in the async PollUntilTime, which yields with
    /// Task.Delay and does not block the thread.
    /// </summary>
    public static class Polling
    {
        /// <summary>
        /// A 1 ms default means the test runs almost continuously unless an interval is passed.
        /// </summary>
        static int DEFAULT_POLL_INTERVAL_MS = 1;

        /// <summary>
        /// Poll the test function until it returns false
        /// </summary>
        /// <param name="test">return true to continue polling</param>
        /// <param name="msTimeout"></param>
        /// <param name="msPollInterval">Optional poll interval</param>
        /// <param name="cancelable">Throws OperationCanceledException onCancel if checkIfCanceled returns true</param>
        /// <param name="checkIfCanceled">set to null to ignore</param>
        /// <param name="onCancel">Called on cancel. set to null to ignore</param>
        /// <returns>return true if the function stopped returning true (success), false on timeout</returns>
        /// <exception cref="OperationCanceledException">When polling is canceled, this exception is thrown</exception>
        public async static Task<Boolean> PollWhile(
            Func<int, bool> test,
            int msTimeout,
            int? msPollInterval = null,
            bool cancelable = true,
            Action<int> msSleepFunc = null,
            Func<bool> checkIfCanceled = null,
            Action onCancel = null)
        {
            double elapsedSeconds = await PollUntilTime((t) => !test(t), msTimeout, msPollInterval, cancelable, msSleepFunc, checkIfCanceled, onCancel);
            // Counts as success when the measured time is within the timeout, which PollUntilTime
            // caps when the test succeeds.
            return elapsedSeconds <= (msTimeout * 0.001);
        }

        public async static Task<Boolean> PollWhile(
            Func<int, Task<bool>> test,
            int msTimeout,
            int? msPollInterval = null,
            bool cancelable = true,
            Action<int> msSleepFunc = null,
            Func<bool> checkIfCanceled = null,
            Action onCancel = null)
        {
            double elapsedSeconds = await PollUntilTime(async (t) => !await test(t), msTimeout, msPollInterval, cancelable, msSleepFunc, checkIfCanceled, onCancel);
            return elapsedSeconds <= (msTimeout * 0.001);
        }

        /// <summary>
        /// Poll the test function until it returns true
        /// </summary>
        /// <param name="test">return true to stop polling</param>
        /// <param name="msTimeout"></param>
        /// <param name="msPollInterval">Optional poll interval</param>
        /// <param name="cancelable">Throws OperationCanceledException onCancel if checkIfCanceled returns true</param>
        /// <param name="msSleepFunc"></param>
        /// <param name="checkIfCanceled">set to null to ignore</param>
        /// <param name="onCancel">Called on cancel. set to null to ignore</param>
        /// <returns>return true if the function returned true (success), false on timeout</returns>
        /// <exception cref="OperationCanceledException">When polling is canceled, this exception is thrown</exception>
        public async static Task<Boolean> PollUntil(
            Func<int, bool> test,
            int msTimeout,
            int? msPollInterval = null,
            bool cancelable = true,
            Action<int> msSleepFunc = null,
            Func<bool> checkIfCanceled = null,
            Action onCancel = null)
        {
            double elapsedSeconds = await PollUntilTime(test, msTimeout, msPollInterval, cancelable, msSleepFunc, checkIfCanceled, onCancel);
            return elapsedSeconds <= (msTimeout * 0.001);
        }

        public async static Task<Boolean> PollUntil(
            Func<int, Task<bool>> test,
            int msTimeout,
            int? msPollInterval = null,
            bool cancelable = true,
            Action<int> msSleepFunc = null,
            Func<bool> checkIfCanceled = null,
            Action onCancel = null)
        {
            double elapsedSeconds = await PollUntilTime(async (t) => await test(t), msTimeout, msPollInterval, cancelable, msSleepFunc, checkIfCanceled, onCancel);
            return elapsedSeconds <= (msTimeout * 0.001);
        }

        
        public async static Task<double> PollUntilTime(
        Func<int, bool> test,
        int msTimeout,
        int? msPollInterval = null,
        bool cancelable = true,
        Action<int> msSleepFunc = null,
        Func<bool> checkIfCanceled = null,
        Action onCancel = null)
        {
            // Wraps the sync test in a finished task so both forms share one loop.
            return await PollUntilTime(async (t) => await Task.FromResult(test(t)), msTimeout, msPollInterval, cancelable, msSleepFunc, checkIfCanceled, onCancel);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="test">The test function. Returns true when poll is completed.</param>
        /// <param name="msTimeout">Total allowed time (ms)</param>
        /// <param name="msPollInterval">Time between polls (ms) (set to <see cref="DEFAULT_POLL_INTERVAL_MS"/> if null)</param>
        /// <param name="cancelable">True if the poll should be cancelable</param>
        /// <param name="msSleepFunc">Sleep function to use (Must be configured if non-default Thread.Sleep is broken, e.g. on the main UI thread)</param>
        /// <param name="checkIfCanceled">Called on every iteration of the poll. Return true to cancel (if <see cref="cancelable"/> is true)</param>
        /// <param name="onCancel">Called on cancel</param>
        /// <returns>the total time spent waiting for poll complete (s)</returns>
        /// <exception cref="OperationCanceledException">When polling is canceled, this exception is thrown</exception>
        public async static Task<double> PollUntilTime(
            Func<int, Task<bool>> test,
            int msTimeout,
            int? msPollInterval = null,
            bool cancelable = true,
            Action<int> msSleepFunc = null,
            Func<bool> checkIfCanceled = null,
            Action onCancel = null)
        {
            bool testVal = false;
            // The interval is kept below the timeout so at least two checks happen; e.g. timeout 5
            // with interval 10 gives 4.
            var pollInterval = Math.Min(msTimeout - 1, msPollInterval ?? DEFAULT_POLL_INTERVAL_MS);
            //The polling time. This will only be off if we have a long running test function, since elapsedSeconds
            //will always be measured after the check of test() returns
            double elapsedSeconds = 0;
            //Clock time on stopwatch to compare against (to eliminate drift)
            int nextTestTime = 0;
            Stopwatch timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            // Test times run 0, interval, 2*interval and so on up to msTimeout, and the last step
            // is trimmed so the final check falls on msTimeout itself.
            while (nextTestTime <= msTimeout)
            {
                var dt = (int)timer.ElapsedMilliseconds;
                var sleepMs = nextTestTime - dt;
                if (sleepMs > 0)
                {
                    // Waits until the planned time set against the stopwatch, so a slow test does
                    // not make later checks drift.
                    await Task.Delay(sleepMs);
                }
                else if (sleepMs < 0)
                {
                    //If we've had a big hiccup for some reason, try to get on track again
                    nextTestTime = dt;
                }
                //If the thread slept for any reason, this number won't reflect the intervals correctly, so the poll wait time is updated after the sleep
                elapsedSeconds = ((double)timer.ElapsedTicks / Stopwatch.Frequency);
                // The test gets the elapsed milliseconds taken before the sleep, not after it.
                if (testVal = await test(dt))
                {
                    // Capped so a late success still counts within the timeout.
                    elapsedSeconds = Math.Min(elapsedSeconds, (msTimeout * 0.001));
                    break;
                }
                // Cancellation is checked only after a test that failed, so a test that succeeds
                // on the same round wins.
                if (checkIfCanceled != null && checkIfCanceled())
                {
                    if (onCancel != null)
                    {
                        onCancel();
                    }
                    throw new OperationCanceledException();
                }
                // Once nextTestTime reaches msTimeout the step becomes zero; the loop still ends
                // because the <= test runs first and the catch-up step above only moves forward.
                nextTestTime += Math.Max(0, Math.Min(pollInterval, msTimeout - nextTestTime));
            }
            if (!testVal)
            {
                // On timeout the time reported is the full measured time, which may be over
                // msTimeout, so the callers report false.
                elapsedSeconds = ((double)timer.ElapsedTicks / Stopwatch.Frequency);
            }
            return elapsedSeconds;
        }


        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
