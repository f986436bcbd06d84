/*
 * One captured buffer, the time it arrived and the handle context it belongs to.
 */
using System;
using Windows.Storage.Streams;


namespace ConnectCommon.Capture
{
    public class CaptureData
    {
        public HandleContext HandleContext { get; set; }
        public DateTime TimeReceived { get; set; }

        public IBuffer Data { get; set; }
    }
}
