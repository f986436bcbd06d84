/*
 * Gives the enum member name of a RockyHandleType, or null for an undefined value.
 */
using System;

namespace RockyCommon.Configuration
{
    public static class RockyHandleTypeMethods
    {
        public static string GetName(this RockyHandleType rockyHandleType)
        {
            return Enum.GetName(typeof(RockyHandleType), rockyHandleType);
        }
    }
}
