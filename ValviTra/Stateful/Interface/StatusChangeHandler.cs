/*
 * Event signature for status changes, passing the State sender and wrapped change information.
 */
using ValviTra.Class;
using ValviTra.Event;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;
using System.Runtime.CompilerServices;

namespace ValviTra.Stateful.Interface
{
    public delegate void StatusChangeHandler(State sender, EventArgsWrapper<IStatusChangeInfo> args);
}
