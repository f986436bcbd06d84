/*
 * Splits a characteristic watcher into two sides. The controller side sets the name, starts
 * watching a set of characteristic data and stops watching. The info side exposes the name, a
 * watching flag and a values-read event. ICharacteristicWatcher joins both with cleanup and
 * redeclares Name with a getter and setter, so one member serves both inherited declarations.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface.Characteristic;
using ValviTra.Class;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface
{
    public interface ICharacteristicWatcher : ICharacteristicWatcherController, ICharacteristicWatcherInfo, ICleanupAsync
    {
        new string Name { get; set; }
    }

    public interface ICharacteristicWatcherController
    {
        string Name { set; }
        Task StopWatching();
        Task<AccessResult> Watch(IEnumerable<ICharacteristicData> characteristics);

    }

    public interface ICharacteristicWatcherInfo
    {
        string Name { get; }
        bool IsWatching { get; }

        event EventHandler<EventArgsWrapper<IEnumerable<ICharacteristicData>>> OnValuesRead;
    }
}
