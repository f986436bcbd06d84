/*
 * Pairs a value with the locking inherited from AsyncLocker; each implicit conversion from T
 * builds a new instance, and converting back just reads Resource.
 */
namespace ValviTra.Control
{
    public class CriticalResource<T> : AsyncLocker
    {
        public T Resource { get; set; }
        public static implicit operator CriticalResource<T>(T value)
        {
            return new CriticalResource<T>() { Resource = value };
        }
        public static implicit operator T(CriticalResource<T> criticalResource)
        {
            return criticalResource.Resource;
        }
    }
}
