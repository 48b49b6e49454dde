/*
 * Schedules callbacks to run after a delay, using one shared process-wide timer. Each handle is
 * filed under its due time rounded up to a 5 ms slot and keyed by a random id within that slot. A
 * one-shot 15 ms timer walks every slot from the last one checked up to now, removes the due
 * buckets, and passes their handles to the scheduling TimeoutUtils. That instance runs them on the
 * thread pool, or through a MessagesDispatcher in DispatchedTimeoutUtils. Cancel only works while
 * the handle's bucket has not yet been collected.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace Alsano.CommonUtils.Misc
{
    /// <summary>
    /// AddTimeoutEvent sets TimeoutTime and Id, which locate the handle in the slot table.
    /// IndirectInvoker sends execution back to the TimeoutUtils instance that created the handle.
    /// </summary>
    public abstract class TimeoutHandle
    {
        internal DateTime TimeoutTime;
        internal int Id { set; get; }
        internal OnTimeoutInvokerDlgt IndirectInvoker { set; private get; }

        internal abstract void Invoke();
        /// <summary>
        /// Called from the timer thread and needs IndirectInvoker to have been set when the handle
        /// was created.
        /// </summary>
        internal void InvokeIndirectly()
        {
            this.IndirectInvoker(this);
        }
        public void Cancel()
        {
            StaticTimeoutUtils.CancelEvent(this);
        }
    }
    class TimeoutHandleNoParams : TimeoutHandle
    {
        internal OnTimeoutDlgtNoParams OnTimeoutDlgt;
        internal override void Invoke()
        {
            OnTimeoutDlgt();
        }
    }
    class TimeoutHandleWithParam : TimeoutHandle
    {
        internal OnTimeoutDlgtWithParams OnTimeoutDlgt;
        /// <summary>
        /// The parameter is captured when the timeout is scheduled and passed unchanged when it
        /// fires.
        /// </summary>
        public object OnTimeoutDlgtParam { internal set; get; }
        internal override void Invoke()
        {
            OnTimeoutDlgt(OnTimeoutDlgtParam);
        }
    }


    static class StaticTimeoutUtils
    {
        private static System.Timers.Timer? _timer;
        /// <summary>
        /// Maps the UTC start of each 5 ms slot to the handles due in it, keyed by id. Every access
        /// locks this dictionary.
        /// </summary>
        private static Dictionary<DateTime, Dictionary<int, TimeoutHandle>> _timeOutEvents;
        /// <summary>
        /// Start of the next slot the timer still has to drain; it only moves forward.
        /// </summary>
        private static DateTime _lastTimeChecked;
        private static Random _rnd;
        const int TimerInterval = 15;
        const int TimeSearchInterval = 5;

        static StaticTimeoutUtils()
        {
            _rnd = new Random();
            _timeOutEvents = new Dictionary<DateTime, Dictionary<int, TimeoutHandle>>();
            // AutoReset false makes the timer one-shot, and TimerFunction restarts it in its
            // finally block. A pass therefore never overlaps the next one, even when it runs long.
            _timer = new System.Timers.Timer() { AutoReset = false};
            _timer.Elapsed += TimerFunction;
            _lastTimeChecked = GetTruncatedDate(DateTime.UtcNow);
            _timer.Interval = TimerInterval;
            _timer.Start();
        }

        private static DateTime GetTruncatedDate(DateTime fullTime)
        {
            // Rounds milliseconds down to a multiple of 5, so 12:00:00.137 becomes 12:00:00.135.
            // The result is always marked UTC.
            var newMillis = fullTime.Millisecond - (fullTime.Millisecond % TimeSearchInterval);
            return new DateTime(fullTime.Year, fullTime.Month, fullTime.Day, fullTime.Hour, fullTime.Minute, fullTime.Second, newMillis, DateTimeKind.Utc);
        }

        private static void TimerFunction(object sender, ElapsedEventArgs e)
        {
            try
            {
                var currTime = GetTruncatedDate(DateTime.UtcNow);
                List<TimeoutHandle> handlesToInvoke = new List<TimeoutHandle>();
                lock (_timeOutEvents)
                {
                    // Drains slot by slot, so a late tick still visits every missed slot. With
                    // last checked .100 and now .112 (truncated .110), it takes .100, .105 and
                    // .110 and leaves _lastTimeChecked at .110. The current slot is therefore
                    // visited again next pass, which catches handles added to it in between.
                    bool checkNext = true;
                    while (checkNext)
                    {
                        Dictionary<int, TimeoutHandle> dict;
                        if (_timeOutEvents.TryGetValue(_lastTimeChecked, out dict))
                        {
                            _timeOutEvents.Remove(_lastTimeChecked);
                            handlesToInvoke.AddRange(dict.Values);
                        }

                        if (_lastTimeChecked < currTime)
                            _lastTimeChecked = _lastTimeChecked.AddMilliseconds(TimeSearchInterval);
                        else
                            checkNext = false;
                    }
                }
                
                // Handles are run after the lock is released, so a callback can schedule or cancel
                // timeouts without blocking on it. Exceptions are swallowed, and the finally block
                // always rearms the timer.
                foreach (var handle in handlesToInvoke)
                {
                    handle.InvokeIndirectly();
                }
            }
            catch (Exception) { }
            finally
            {
                _timer?.Start();
            }
        }

        internal static TimeoutHandle AddTimeoutEvent(TimeoutHandle newHandle, uint timeOutInMilliSeconds)
        {
             lock (_timeOutEvents)
            {
                var timeTimeoutOccur = DateTime.UtcNow;
                timeTimeoutOccur = timeTimeoutOccur.AddMilliseconds(timeOutInMilliSeconds);
                // Adding TimeSearchInterval - 1 before truncating rounds the due time up, so
                // nothing fires early. Now .100 plus 12 ms is .112, plus 4 is .116, which lands in
                // slot .115; an exact .110 plus 4 is .114 and stays in .110.
                timeTimeoutOccur = timeTimeoutOccur.AddMilliseconds(TimeSearchInterval - 1);
                var truncatedDate = GetTruncatedDate(timeTimeoutOccur);

                newHandle.TimeoutTime = truncatedDate;

                Dictionary<int, TimeoutHandle> dict;
                if (!_timeOutEvents.TryGetValue(truncatedDate, out dict))
                {
                    dict = new Dictionary<int, TimeoutHandle>(1);
                    _timeOutEvents.Add(truncatedDate, dict);
                }
                bool keyExists;
                // Draws random ids until one is free in this slot. Ids are unique only within a
                // slot, so cancelling needs both TimeoutTime and Id.
                do
                {
                    newHandle.Id = _rnd.Next();
                    keyExists = dict.ContainsKey(newHandle.Id);
                } while (keyExists);

                dict.Add(newHandle.Id,  newHandle);
                return newHandle;
            }
        }

        /// <summary>
        /// Removes the handle only while its slot is still pending. Once the timer has taken the
        /// slot, the callback still runs. A slot's inner dictionary is kept even when it empties,
        /// until the timer drains that slot.
        /// </summary>
        public static void CancelEvent(TimeoutHandle handle)
        {
            if (handle == null)
                return;

             lock (_timeOutEvents)
            {
                Dictionary<int, TimeoutHandle> dict;
                if (_timeOutEvents.TryGetValue(handle.TimeoutTime, out dict))
                {
                    dict.Remove(handle.Id);
                }
            }
        }
    }

    /// <summary>
    /// Wraps each delegate in a handle whose IndirectInvoker points back at this instance, so a
    /// subclass can change how due callbacks run by overriding IndirectInvoke.
    /// </summary>
    public class TimeoutUtils
    {
        public TimeoutHandle AddEvent(uint timeOutInMilliSeconds, OnTimeoutDlgtNoParams timeOutdlgt)
        {
            return StaticTimeoutUtils.AddTimeoutEvent(
                new TimeoutHandleNoParams() { OnTimeoutDlgt = timeOutdlgt, IndirectInvoker = IndirectInvoke }, timeOutInMilliSeconds);
        }

        public TimeoutHandle AddEvent(uint timeOutInMilliSeconds, OnTimeoutDlgtWithParams timeOutdlgt, object timeoutdlgtParam)
        {
            return StaticTimeoutUtils.AddTimeoutEvent(
                new TimeoutHandleWithParam() { OnTimeoutDlgt = timeOutdlgt, OnTimeoutDlgtParam = timeoutdlgtParam, IndirectInvoker = IndirectInvoke }, timeOutInMilliSeconds);
        }
        protected virtual void IndirectInvoke(TimeoutHandle timeoutHandle)
        {
            // Queues each due callback to the thread pool, so callbacks run off the timer thread
            // and may run at the same time as each other.
            ThreadPool.QueueUserWorkItem(DirectInvoke, timeoutHandle);
        }
        private void DirectInvoke(object timeoutHandleObj)
        {
            TimeoutHandle handle = (TimeoutHandle)timeoutHandleObj;
            handle.Invoke();
        }
    }

    /// <summary>
    /// Sends due callbacks through the given MessagesDispatcher instead of the thread pool, wrapped
    /// in SynchronizedTimeoutInvoker.
    /// </summary>
    public class DispatchedTimeoutUtils : TimeoutUtils
    {
        private readonly MessagesDispatcher _messagesDispatcher;

        protected override void IndirectInvoke(TimeoutHandle timeoutHandle)
        {
            _messagesDispatcher.DispatchMessage(SynchronizedTimeoutInvoker, timeoutHandle);
        }
        private void SynchronizedTimeoutInvoker(object o)
        {
            TimeoutHandle handle = (TimeoutHandle)o;
            handle.Invoke();
        }

        public DispatchedTimeoutUtils(MessagesDispatcher messagesDispatcher)
        {
            _messagesDispatcher = messagesDispatcher;
        }
    }
}
