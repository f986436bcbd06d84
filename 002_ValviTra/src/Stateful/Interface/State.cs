using ValviTra.Class;
using ValviTra.Event;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;
using System.Runtime.CompilerServices;

namespace ValviTra.Stateful.Interface
{
    /// <summary>
    /// Raised when a State switches between Entered and NotEntered.
    /// </summary>
    public delegate void StatusChangeHandler(State sender, EventArgsWrapper<IStatusChangeInfo> args);
}

namespace ValviTra.Stateful
{
    /// <summary>
    /// A state is either entered or not; there is no intermediate value.
    /// </summary>
    public enum StateStatus
    {
        NotEntered,
        Entered,
    }
}
