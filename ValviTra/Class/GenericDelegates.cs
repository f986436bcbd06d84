/*
 * Delegate that receives a field by reference, plus the new value proposed for it.
 */
namespace ValviTra.Class
{
    public delegate void OnChanged<T>(ref T var, T val);
}
