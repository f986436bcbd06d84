/*
 * Contract for synchronously loading a Windows Runtime buffer, with the outcome reported through
 * an AccessResult.
 */
using ValviTra.Event;
using Windows.Storage.Streams;

namespace ValviTra.Utility
{
    public interface ILoader
    {
        AccessResult<IBuffer> Load();
    }
}
