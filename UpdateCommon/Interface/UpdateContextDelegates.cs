/*
 * Declares the signature of async handlers that receive a float progress value from a progress
 * indicator.
 */
using ValviTra.Event;
using System.Threading.Tasks;

namespace UpdateCommon.Interface
{
    public class UpdateContextDelegates
    {
        public delegate Task UpdateProgressDelegate(IProgressIndicator updateContext, EventArgsWrapper<float> args);
    }
}
