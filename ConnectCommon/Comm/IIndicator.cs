/*
 * A named value of type T, plus an async OnValueRead event.
 */
using ValviTra.Debug;
using ValviTra.Event;

namespace ConnectCommon.Comm
{
    public interface IIndicator<T>
    {
        string Name { get; }
        event AsyncDelegate<IIndicator<T>, T>.AsyncHandler OnValueRead;
        T Value { get; }
    }   
}
