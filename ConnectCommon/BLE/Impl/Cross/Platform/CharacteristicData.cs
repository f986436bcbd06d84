/*
 * Holds one value taken from a BLE characteristic: the raw buffer, an optional description and an
 * optional update time, all tied to the characteristic passed at construction. Each setter assigns
 * only when the new value differs from the stored one.
 */
using ConnectCommon.BLE.Interface.Characteristic;
using System;
using System.Linq;
using Windows.Storage.Streams;

namespace ConnectCommon.BLE.Impl.Cross.Platform
{
    /// <summary>
    /// Data associated with a read from a Characteristic.
    /// </summary>
    public class CharacteristicData : ICharacteristicData
    {
        protected IBuffer _val;
        protected string _description;
        protected DateTime? _timeUpdated;

        /// <summary>
        /// Only the owning characteristic is set here, so BufferVal, Description and TimeUpdated
        /// stay null until assigned.
        /// </summary>
        public CharacteristicData(ConnectCommon.BLE.Interface.Characteristic.IBLECharacteristic characteristic)
        {
            _characteristic = characteristic;
        }

        private IBLECharacteristic _characteristic;
        public IBLECharacteristic Characteristic => _characteristic;

        public virtual IBuffer BufferVal
        {
            get
            {
                return _val;
            }

            set
            {
                // For an interface type this is a reference comparison, so a different buffer with
                // the same bytes still replaces the stored one.
                if (value != _val)
                {
                    _val = value;
                }
            }
        }

        public virtual string Description
        {
            get
            {
                return _description;
            }

            set
            {
                // String inequality compares contents, so assigning an equal string leaves the
                // field untouched.
                if (value != _description)
                {
                    _description = value;
                }
            }
        }

        public virtual DateTime? TimeUpdated
        {
            get
            {
                return _timeUpdated;
            }

            set
            {
                // Nullable comparison treats null and any set time as different, so clearing a set
                // time to null is stored.
                if (value != _timeUpdated)
                {
                    _timeUpdated = value;
                }
            }
        }
    }
}
