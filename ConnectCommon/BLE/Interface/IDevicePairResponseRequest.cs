/*
 * Answer to a pairing prompt: accept with a passkey, or without one.
 */
namespace ConnectCommon.BLE.Interface
{
    public interface IDevicePairResponseRequest
    {
        void Accept(string passkey);
        void Accept();
    }
}
