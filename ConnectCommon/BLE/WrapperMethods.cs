/*
 * Extension that wraps characteristic read results in event args, copying each entry into a new
 * CharacteristicData with the same characteristic, buffer, description and update time.
 */
using System.Collections.Generic;
using System.Linq;
using ConnectCommon.BLE.Impl.Cross.Platform;
using ConnectCommon.BLE.Interface.Characteristic;
using ValviTra.Event; 

namespace ConnectCommon.BLE
{
    public static class WrapperMethods
    {
        public static EventArgsWrapper<IEnumerable<ICharacteristicData>> WrapReadResults(this IEnumerable<ICharacteristicData> characteristics)
        {

            // Select is deferred, so the copies are made each time the wrapped sequence is
            // enumerated, not when this method runs.
            var wrapped = new EventArgsWrapper<IEnumerable<ICharacteristicData>>(
                characteristics.Select(c => new CharacteristicData(c.Characteristic)
                {
                    BufferVal = c.BufferVal,
                    Description = c.Description,
                    TimeUpdated = c.TimeUpdated,
                }));

            return wrapped;
        }
    }
}
