/*
 * Holds process-wide TimeKeeper objects that record timestamps at points of interest, together
 * with a shared AsyncLocker and a settable notification handle and lock. Four keepers are
 * registered by name in a dictionary, so SubmitAll can hand their times to TimeTracker.Instance
 * and ClearAll can reset them in one call; ReadAsyncTimes is reachable only through its property.
 * TimeKeeper stores raw DateTime values, and TimeTracker later turns consecutive pairs into
 * durations.
 */
using ValviTra.Control;
using System;
using System.Collections.Generic;
using static ValviTra.Control.AsyncLocker;

namespace RockyCommon.Debug
{
    public static class CrosscutTimeKeepers
    {
        //TimeKeepers can be identified by a string key. 
        //The TimeKeepers are stored in this dictionary for the sole purpose of bulk opperations
        static readonly Dictionary<string, TimeKeeper> _timeKeeperDict = new Dictionary<string, TimeKeeper>();

        /// <summary>
        /// Settable only inside this assembly; Allows compares against it.
        /// </summary>
        public static ushort CurrentNotificationHandle { get; internal set; }
        public static AsyncLock CurLock { get; internal set; }

        static readonly AsyncLocker _locker = new AsyncLocker();

        static readonly TimeKeeper _notifyToRecord = new TimeKeeper();
        static readonly TimeKeeper _sequenceReadTimes = new TimeKeeper();
        static readonly TimeKeeper _readAsyncTimes = new TimeKeeper();
        static readonly TimeKeeper _notifyToCapture = new TimeKeeper();
        static readonly TimeKeeper _waveformReadTimes = new TimeKeeper();

        #region Timekeeper Properties

        public static AsyncLocker Locker { get { return _locker; } }
        public static TimeKeeper NotifyToRecord { get { return _notifyToRecord; } }
        public static TimeKeeper SequenceReadTimes { get { return _sequenceReadTimes; } }
        public static TimeKeeper ReadAsyncTimes { get { return _readAsyncTimes; } }
        public static TimeKeeper NotifyToCapture { get { return _notifyToCapture; } }
        public static TimeKeeper WaveformReadTimes { get { return _waveformReadTimes; } }

        #endregion

        static CrosscutTimeKeepers()
        {
            _sequenceReadTimes.Active = true;

            //These must be staggered since they count sequence intervals that contain two times each.
            _sequenceReadTimes.IsStaggered = true;

            _timeKeeperDict.Add("NotifyToRecord", _notifyToRecord);
            _timeKeeperDict.Add("SequenceReadTimes", _sequenceReadTimes);
            _timeKeeperDict.Add("NotifyToCapture", _notifyToCapture);
            _timeKeeperDict.Add("WaveformReadTimes", _waveformReadTimes);
        }



        public static void SubmitAll()
        {
            foreach (KeyValuePair<string, TimeKeeper> item in _timeKeeperDict)
            {
                // Every key is submitted under handle 0 with the default pairing, so each keeper's
                // list is read as start and end pairs. A second SubmitAll throws, because
                // TimeTracker would add handle 0 under the same key again unless its dictionary
                // was emptied in between.
                TimeTracker.Instance.Submit(0, item.Value.Times, item.Key);
            }
        }

        public static void ClearAll()
        {
            foreach (KeyValuePair<string, TimeKeeper> item in _timeKeeperDict)
            {
                item.Value.Clear();
            }
        }

        internal static bool Allows()
        {
            // True only for those two handle values; zero, the default, gives false.
            return CurrentNotificationHandle == 0x73 || CurrentNotificationHandle == 0x77;
        }
    }


    public class TimeKeeper
    {
        /// <summary>
        /// Sets only the initial list capacity; the list grows past it.
        /// </summary>
        const int timekeepingCapacity = 100;
        int _blockCount;
        bool _active = true;
        /// <summary>
        /// When set, Record repeats the previous time before each new one from the third call on,
        /// so consecutive times form back-to-back pairs.
        /// </summary>
        bool _isStaggered;
        AsyncLock _curLock;

        readonly AsyncLocker _asyncLock = new AsyncLocker();
        readonly List<DateTime> _times = new List<DateTime>(timekeepingCapacity);

        public List<DateTime> Times
        {
            get
            {
                return _times;
            }
        }

        public bool Active
        {
            get
            {
                return _active;
            }

            set
            {
                // Changing the flag restarts the block count, so the next recorded time does not
                // repeat an earlier one; setting the same value keeps the count.
                bool wasActive = _active;

                _active = value;

                if(wasActive != _active)
                {
                    _blockCount = 0;
                }
            }
        }

        public bool IsStaggered
        {
            get
            {
                return _isStaggered;
            }
            set
            {
                _isStaggered = value;
            }
        }

        /// <summary>
        /// Example with staggering: recording t0, t1, t2, t3 stores t0, t1, t1, t2, t2, t3, which
        /// pairs up as three intervals. Without staggering the times are stored as given, so pairs
        /// come only from the order of calls.
        /// </summary>
        public void Record(DateTime dt)
        {
            if (_active)
            {
                if (_isStaggered && _blockCount > 1)
                {
                    Times.Add(Times[Times.Count - 1]);
                }

                Times.Add(dt);
            }

            _blockCount++;
        }

        /// <summary>
        /// Also resets the block count, so staggering starts fresh on the next record.
        /// </summary>
        public void Clear()
        {
            Times.Clear();

            _blockCount = 0;
        }
    }
}
