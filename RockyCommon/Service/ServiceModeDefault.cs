/*
 * Opens a text channel to a BLE device in service mode. Open starts a notification capture whose
 * callback decodes incoming bytes into strings and raises OnMessageReceived, and Send encodes a
 * command and writes it to the write characteristic. Open must have looked up the characteristics
 * before Send is called, or Send has nothing to write to. ResetAsync only clears IsOpen, and
 * CleanupAsync does nothing.
 */
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.Capture;
using ConnectCommon.Capture.Interface;
using log4net;
using RockyCommon.Service.Interface;
using ValviTra.Class;
using ValviTra.Event;
using ValviTra.Utility;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ConnectCommon.BLE.ClientCharacteristicConfiguration;

namespace RockyCommon.Service
{
    public class ServiceModeDefault : IServiceMode
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(ServiceModeDefault));

        readonly ICaptureContext _captureContext;
        readonly IAccessConfirmation _accessConfirmation;

        //This data fram is used to transmit
        HandleContext _serviceModeWriteChar;
        IBLECharacteristic _writeCharacteristic;
        IBLECharacteristic _readCharacteristic;

        public ServiceModeDefault(ICaptureContext captureContext, IAccessConfirmation accessConfirmation)
        {
            _captureContext = captureContext;
            _accessConfirmation = accessConfirmation;
        }

        public event EventHandler<EventArgsWrapper<string>> OnMessageReceived;

        /// <summary>
        /// Set true by a successful Open and false by ResetAsync; Send does not check it.
        /// </summary>
        public bool IsOpen { get; set; }

        public async Task<AccessResult> Open(HandleContext serviceModeNotificationChar, HandleContext serviceModeReadChar, HandleContext serviceModeWriteChar)
        {
            try
            {
                _serviceModeWriteChar = serviceModeWriteChar;

                // HandleInputEvent is passed as the capture callback with the NOTIFY
                // configuration; the capture's own status becomes this method's result.
                var result = await _captureContext.CaptureAsync(HandleInputEvent
                    , serviceModeNotificationChar
                    , NOTIFY
                    , "ServiceModeCaptureContext"
                    , 100_000_000
                    , serviceModeReadChar);

                // Both lookups run even when capture did not succeed, so a missing handle here
                // throws and is reported as a Failure result rather than leaving IsOpen set.
                _writeCharacteristic = _captureContext.CharacteristicRepo.Characteristics[serviceModeWriteChar.Handle];
                _readCharacteristic = _captureContext.CharacteristicRepo.Characteristics[serviceModeReadChar.Handle];

                if (result.Status == AccessStatus.Success)
                    IsOpen = true;

                return result;
            }
            catch (Exception err)
            {
                return new AccessResult(AccessStatus.Failure, null, err);
            }
        }

        /// <summary>
        /// Async void so that it fits the callback. The catch keeps decoding and handler errors
        /// inside, since an async void method has no task to carry them. Only the first entry of
        /// each batch is read, and an empty batch is ignored.
        /// </summary>
        private async void HandleInputEvent(List<CaptureData> captureDataList)
        {
            try
            {
                if (captureDataList.Count <= 0)
                    return;

                var data = captureDataList[0].Data;

                string message = BufferUtility.ReadString(data);

                log.Info(string.Format("Message Received: Byte Count: {0} Message: {1}", data.Length, message));

                OnMessageReceived?.Invoke(this, new EventArgsWrapper<string>(message));
            }
            catch (Exception err)
            {
                log.Error(err);
            }
        }

        static bool AccessGranted(string message)
        {
            string msg = message.ToLower();

            return msg.Contains("denied") ? false : true;
        }

        public virtual async Task<AccessResult> Send(string command)
        {
            var writeBuffer = BufferUtility.GetBuffer(command);

            // Logs only after the write completes, whatever its status; a thrown write exception
            // reaches the caller, unlike in Open.
            var result = await _writeCharacteristic.WriteAsync(writeBuffer);

            log.Info("Message Sent: " + command);

            return result;
        }

        public async Task CleanupAsync()
        {
        }

        public async Task ResetAsync()
        {
            // Clears the flag on a thread-pool task; the characteristics and the capture stay as
            // they were.
            await Task.Run(() =>
            {
                IsOpen = false;
            });
        }
    }
}
