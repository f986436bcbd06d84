/*
 * Bit flags for the operations a characteristic allows; values combine, and ALL sets every bit.
 */
using System;

namespace ConnectCommon.BLE
{
    [Flags]
    public enum AccessInfo : UInt32
    {
        NONE = 0,
        READABLE = 1 << 0,
        WRITABLE = 1 << 1,
        NOTIFIABLE = 1 << 2,
        INDICATABLE = 1 << 3,
        ALL = 0xFFFFFFFF
    }
}
