/*
 * Collects lists of durations in ticks, keyed first by a name and then by a handle, and writes
 * them out as CSV files, one per name. Submit turns a list of timestamps into durations,
 * PublishAll writes every name under one shared tick stamp, and the private Publish overloads lay
 * out each handle's list as one column. A single shared instance is reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RockyCommon.Debug
{
    public class TimeTracker
    {
        /// <summary>
        /// Readonly fixes only the reference; callers can still change the contents.
        /// </summary>
        public readonly Dictionary<string, Dictionary<ushort, List<long>>> timekeepingDicts;

        public TimeTracker()
        {
            timekeepingDicts = new Dictionary<string, Dictionary<ushort, List<long>>>();
        }

        static readonly TimeTracker _instance = new TimeTracker();

        public static TimeTracker Instance { get { return _instance; } }

        /// <summary>
        /// Each key and handle can be submitted once, since Dictionary.Add throws on a repeat.
        /// Example with ticks 10, 15, 30, 32: default pairing gives 5 and 2, and assumeStaggered
        /// gives 5, 15 and 2. An odd last time without a partner is dropped.
        /// </summary>
        public void Submit(ushort handle, List<DateTime> readTimes, string key, bool assumeStaggered = false)
        {
            if (!timekeepingDicts.ContainsKey(key))
            {
                timekeepingDicts.Add(key, new Dictionary<ushort, List<long>>());
            }

            List<long> durationList = new List<long>();

            int increment = assumeStaggered ? 1 : 2;

            for (int i = 0; i < readTimes.Count; i += increment)
            {
                if (i + 1 < readTimes.Count)
                {
                    durationList.Add(readTimes[i + 1].Ticks - readTimes[i].Ticks);
                }
            }

            timekeepingDicts[key].Add(handle, durationList);
        }

        public void PublishAll(string folder)
        {
            DateTime now = DateTime.Now;

            foreach (string key in timekeepingDicts.Keys)
            {
                // All files from one call share the same tick count so they can be matched up, as
                // in "PerformanceWaveformReadTimes" followed by the ticks and ".CSV".
                string filePath = Path.Combine(folder, string.Format("Performance{0}{1}.CSV", key, now.Ticks));
                Publish(filePath, key);
            }
        }

        private void Publish(string filePath, string key)
        {
            var handleDict = timekeepingDicts[key];

            Publish(filePath, handleDict);
        }

        private static void Publish(string filePath, Dictionary<ushort, List<long>> handleDict)
        {
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                // The header row lists the handles in the dictionary's enumeration order, which is
                // also the column order of the rows below.
                string firstLine = string.Join(", ", handleDict.Keys);

                writer.WriteLine(firstLine);

                List<IEnumerator<long>> enumerators = new List<IEnumerator<long>>();

                foreach (ushort handle in handleDict.Keys)
                {
                    IEnumerator<long> enumerator = handleDict[handle].GetEnumerator();

                    enumerators.Add(enumerator);
                }

                // Each flag says whether that column's enumerator still has a value to write;
                // priming them here means an empty set of lists writes only the header.
                bool[] completions = new bool[enumerators.Count];

                bool anyLeft = false;
                
                for(int i = 0; i < enumerators.Count; i++)
                {
                    bool moveNext = enumerators[i].MoveNext();

                    anyLeft |= moveNext;
                    completions[i] = moveNext;
                }
                
                while (anyLeft)
                {
                    anyLeft = false;

                    // Columns that have run out print as empty fields: for lists 5, 2 and 7 the
                    // rows are "5, 7" and "2, ".
                    long? [] currentOrEmpty = new long?[enumerators.Count];

                    for(int i = 0; i < enumerators.Count; i++)
                    {
                        if (completions[i])
                        {
                            currentOrEmpty[i] = enumerators[i].Current;

                            bool moveNext = enumerators[i].MoveNext();

                            anyLeft |= moveNext;

                            completions[i] = moveNext;
                        }
                        else
                        {
                            currentOrEmpty[i] = null;
                        }
                    }

                    writer.WriteLine(string.Join(", ", currentOrEmpty));
                }
            }
        }
    }
}
