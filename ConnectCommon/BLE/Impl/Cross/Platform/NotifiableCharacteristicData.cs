/*
 * Extends CharacteristicData so that setting BufferVal, Description or TimeUpdated stores the
 * value through the base class and then raises PropertyChanged with that property's name. The
 * getters pass straight through to the base class.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Characteristic;
using Windows.Storage.Streams;

namespace ConnectCommon.BLE.Impl.Cross.Platform
{
    public class NotifiableCharacteristicData : CharacteristicData, INotifiableCharacteristicData
    {
        public NotifiableCharacteristicData(IBLECharacteristic characteristic) : base(characteristic)
        {

        }

        public override IBuffer BufferVal
        {
            get { return base.BufferVal; }
            set
            {
                base.BufferVal = value;
                NotifyPropertyChanged("BufferVal");
            }
        }

        public override string Description
        {
            get { return base.Description; }
            set
            {
                base.Description = value;
                NotifyPropertyChanged("Description");
            }
        }

        public override DateTime? TimeUpdated
        {
            get { return base.TimeUpdated; }
            set
            {
                base.TimeUpdated = value;
                NotifyPropertyChanged("TimeUpdated");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The event is raised after the base store, so a handler that reads the property sees the
        /// new value. It is raised on every set, even when the value is unchanged.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
