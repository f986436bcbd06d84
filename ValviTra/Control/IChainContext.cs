/*
 * Contract exposing a readable and writable context value of type T.
 */
namespace ValviTra.Control
{
    public interface IChainContext<T>
    {
        T Context { get; set; }
    }
}
