/*
 * Synchronous counterpart of the result-passing executor. It runs the function, swallows any
 * exception with a bare catch, passes the result or default(T) to the continuation set by
 * EnsureThat, and returns that same value.
 */
using System;

namespace ValviTra.Control
{
    public class EnsureThatAfterExecutorT<T>
    {
        private Action<T> _continueWith;
        public T After(Func<T> doFunc)
        {
            T result = default;

            try
            {
                result = doFunc.Invoke();
            }
            catch
            { }
            finally
            {
                _continueWith.Invoke(result);
            }

            return result;
        }
        public static EnsureThatAfterExecutorT<U> EnsureThat<U>(Action<U> continueWith)
        {
            return new EnsureThatAfterExecutorT<U>() { _continueWith = continueWith };
        }
    }
}
