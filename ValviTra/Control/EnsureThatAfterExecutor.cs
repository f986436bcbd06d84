/*
 * Runs an action and then, in a finally block, the continuation given to EnsureThat, discarding
 * any exception the action throws; EnsureThat is the only place the continuation is set.
 */
using System;

namespace ValviTra.Control
{
    public class EnsureThatAfterExecutor
    {
        private Action ContinueWith { get; set; }
        public void After(Action doFunc)
        {
            try
            {
                doFunc.Invoke();
            }
            catch (Exception)
            { }
            finally
            {
                ContinueWith.Invoke();
            }
        }
        public static EnsureThatAfterExecutor EnsureThat(Action continueWith)
        {
            return new EnsureThatAfterExecutor() { ContinueWith = continueWith };
        }
    }
}
