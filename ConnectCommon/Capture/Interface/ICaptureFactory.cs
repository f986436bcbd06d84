/*
 * Supplies capture contexts through a single GetCaptureContext call.
 */
namespace ConnectCommon.Capture.Interface
{
    public interface ICaptureFactory
    {
        ICaptureContext GetCaptureContext();
    }
}
