/*
 * Value that is set by hand: UpdateValue stores it, then awaits the OnValueRead handlers.
 */
using System;

using System.Threading.Tasks;

using ValviTra.Event;

 

namespace ConnectCommon.Comm

{

    public class IndicatorManual<T> : IIndicator<T>

    {

        private T _value;

 

        public string Name { get; set; }

        public T Value => _value;

 

        public async Task UpdateValue(T val)

        {

            _value = val;

            // With no subscribers this completes at once; with several, invoking the delegate
            // returns only the last handler's task.
            await (OnValueRead?.Invoke(this, new EventArgsWrapper<T>(_value)) ?? Task.CompletedTask).ConfigureAwait(false);

        } 

 

        public event AsyncDelegate<IIndicator<T>, T>.AsyncHandler OnValueRead;

    }

}
