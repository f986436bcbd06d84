/*
 * Base class for bindable data objects. Set assigns a backing field and raises PropertyChanged
 * only when the value actually changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RockyCommon.Common
{
    public class ObservableData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with the default equality comparer for T, so setting an equal value raises no
        /// event. When called from a property setter, the setter's name fills propertyName.
        /// </summary>
        public virtual void Set<T>(ref T member, T value, [CallerMemberName] string propertyName = "")
        {
            if (!EqualityComparer<T>.Default.Equals(member, value))
            {
                member = value;
                NotifyPropertyChanged(propertyName);
            }
        }
    }
}
