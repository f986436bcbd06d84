/*
 * Wraps delegates that have an out parameter, which the built-in Func types cannot declare, so
 * they can be stored and passed around; Invoke forwards straight to the stored delegate. The
 * three-parameter form takes an input after the out parameter and returns V.
 */
namespace ValviTra.Control
{
    public class OutFunc<T, U>
    {
        public delegate U InvokeDelegate(out T t);
        private InvokeDelegate _invokeFunc;
        public OutFunc(InvokeDelegate invokeFunc)
        {
            _invokeFunc = invokeFunc;
        }
        public U Invoke(out T t)
        {
            return _invokeFunc(out t);
        }
    }
    public class OutFunc<T, U, V>
    {
        public delegate V InvokeDelegate(out T t, U u);
        private InvokeDelegate _invokeFunc;
        public OutFunc(InvokeDelegate invokeFunc)
        {
            _invokeFunc = invokeFunc;
        }
        public V Invoke(out T t, U u)
        {
            return _invokeFunc(out t, u);
        }
    }
}
