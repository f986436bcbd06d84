/*
 * Events a component raises to report debug text and caught exceptions.
 */
using ValviTra.Event;
using System;

namespace ValviTra.Debug
{
    public interface IDebugMessage
    {
        event EventHandler<EventArgsWrapper<string>> OnDebugMessage;
        event EventHandler<EventArgsWrapper<Exception>> OnExceptionMessage;
    }
}
