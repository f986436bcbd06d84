using System;

namespace ConnectCommon.BLE.Interface.Service
{
    /// <summary>
    /// The GATT operation a handle is normally used with.
    /// </summary>
    public enum GATTOperation
    {
        Read,
        WriteWithResponse,
        WriteWithoutResponse,
        Notify,
        Manufacturer,
    }

    /// <summary>
    /// Marks a handle type with the GATT operation it is normally used with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DefaultCommandAttribute : Attribute
    {
        public DefaultCommandAttribute(GATTOperation operation)
        {
            Operation = operation;
        }

        public GATTOperation Operation { get; }
    }
}
