/*
 * Grants access unless the message contains "denied" in any letter case; a null message throws.
 */
using RockyCommon.Service.Interface;

namespace RockyCommon.Service
{
    public class AccessConfirmationDefault : IAccessConfirmation
    {
        public bool IsAccessGranted(string message)
        {
            return message.ToLower().Contains("denied") ? false : true;
        }
    }
}
