/*
 * Keeps each IObservable's property-changed callback in a weak table, so instances carry no field
 * for it and an entry disappears once its instance is collected. InitObservable must run exactly
 * once per instance, because ConditionalWeakTable.Add throws on a duplicate key. Until then, Set
 * neither assigns nor raises. Set raises with the caller's member name only when the new value is
 * a different reference.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace ValviTra.Class
{
    public delegate void RaisePropertyChanged(PropertyChangedEventArgs args);
    public interface IObservable : INotifyPropertyChanged { }

    public static class ObservableExtensions
    {
        static ConditionalWeakTable<IObservable, object> _properties = new ConditionalWeakTable<IObservable, object>();
        public static void InitObservable(this IObservable self, RaisePropertyChanged propertyChangedDelegate)
        {
            _properties.Add(self, propertyChangedDelegate);
        }
        
        public static void Set(this IObservable self, ref object v, object value, [CallerMemberName]string propertyName = "")
        {
            if (_properties.TryGetValue(self, out var raisePropertyChanged) && v != value)
            {
                v = value;
                (raisePropertyChanged as RaisePropertyChanged).Invoke(new PropertyChangedEventArgs(propertyName));
            }
        }
        
    }
}
