/*
 * Change-detecting setter for types that raise no notifications. It compares with object.Equals,
 * runs onChanged while the field still holds its old value, then assigns and returns whether
 * anything changed.
 */
namespace ValviTra.Class
{
    public interface INonObservable { }

    public static class NonObservableExtensions
    {
        public static bool Set<T>(this INonObservable self, ref T var, T value, OnChanged<T> onChanged = null)
        {
            if (!Equals(var, value))
            {
                onChanged?.Invoke(ref var, value);
                var = value;
                return true;
            }
            return false;
        }
    }
}
