/*
 * Pushes a firmware image to a Bluetooth LE device over two characteristics: commands go to the
 * update control point, and the image goes to the data characteristic in 384-byte chunks.
 * ApplyUpdate subscribes to control-point notifications and then chains its steps: enable
 * indications, send prepare and wait for an ack, send upload with the image length and wait,
 * stream the chunks while building a CRC over them, then send verify with that CRC and wait.
 * Before each command write a fresh TaskCompletionSource is created, and the notification handler
 * completes it with the first byte of the device's reply. If the chain ends cancelled after the
 * upload step has begun, an abort command is written, and the subscription is released in every
 * case.
 */
using ConnectCommon.BLE;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.Capture;
using log4net;
using Newtonsoft.Json;
using ValviTra.Control;
using ValviTra.Event;
using ValviTra.Utility;
using RockyCommon.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace UpdateCommon.Impl
{
    public class ApplyOtaBtUpdate : ApplyUpdateBase
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(ApplyOtaBtUpdate));

        //Note: I can't make a method with ref parameter async so using a class to store
        private class ApplyUpdateContext
        {
            /// <summary>
            /// Running CRC, shared by every chunk step and read by the verify step; it starts at
            /// 0xFFFFFFFF and is XORed with 0xFFFFFFFF before it is sent.
            /// </summary>
            public uint Crc32 { get; set; }
        }
        //ota_types.h typedef enum in the IDF library
        //ota commands
        private const byte OTA_PREPARE_FOR_DOWNLOAD = 1;
        private const byte OTA_UPLOAD = 2;
        private const byte OTA_VERIFY = 3;
        /// <summary>
        /// The only ack byte that WaitForAck treats as success; any other value becomes a failure.
        /// </summary>
        private const byte WS_UPGRADE_EVT_RESPONSE_OK = 0;
        /// <summary>
        /// Bytes per data write; the last chunk may be shorter.
        /// </summary>
        private const int MAGIC_CHUNK_SIZE_NUMBER = 384;
        private const byte OTA_ABORT = 7;

        private readonly byte[] _binary;
        private readonly SyveRioContextConfiguration _rockyContextConfiguration;
        private readonly ICharacteristicRepoInfo _characteristicRepo;

        /// <summary>
        /// Replaced before each command write so that the next notification completes the wait for
        /// that command and not an earlier one.
        /// </summary>
        private TaskCompletionSource<byte> _waitForAckTCS;

        public float Load { get; set; }

        public int AckTimeout { get; set; }

        public ApplyOtaBtUpdate(byte[] binary, SyveRioContextConfiguration rockyContextConfiguration, ICharacteristicRepoInfo characteristicRepo)
        {
            this._binary = binary;
            this._rockyContextConfiguration = rockyContextConfiguration;
            this._characteristicRepo = characteristicRepo;

            this.AckTimeout = 10000;
        }

        private CancellationToken _token;

        public override async Task<AccessResult> ApplyUpdate( CancellationToken token)
        {

            _token = token;
            IUnsubscribableAsync UnsubscribeFromControlPointCharacteristicUpdated = null;
            try
            {
                Progress = 0;

                // ToDictionary throws on a duplicate HandleType, and a missing "Data" or
                // "UpdateControlPoint" key throws on lookup; both land in the catch and return a
                // failure.
                Dictionary<String, HandleContext> handleMapping = _rockyContextConfiguration.DeviceSettings.HandleConfigurations.ToDictionary(hc => hc.HandleType);

                HandleContext dataConfiguration = handleMapping["Data"];
                HandleContext controlPointConfiguration = handleMapping["UpdateControlPoint"];

                IBLECharacteristic dataChar = this._characteristicRepo.Characteristics[dataConfiguration.Handle];
                IBLECharacteristic updateControlPointChar = this._characteristicRepo.Characteristics[controlPointConfiguration.Handle];
                CancellableExecutionChain generalExecution = new CancellableExecutionChain(token);

                UnsubscribeFromControlPointCharacteristicUpdated = updateControlPointChar.RequestNotification(HandleUpdateControlPointCharacteristicUpdated);
                ApplyUpdateContext applyUpdateContext = new ApplyUpdateContext()
                {
                    Crc32 = 0xFFFFFFFF,
                };

                // Becomes true only when the upload step starts, so a cancel during setup or
                // prepare sends no abort.
                bool shouldAbortIfCancelled = false;

                //set notifications
                generalExecution
                    .Chain(async () =>
                    {
                        log.Info("Setting UCP to indicate.");

                        return await updateControlPointChar.SetClientCharacteristicConfigurationAsync(ClientCharacteristicConfiguration.INDICATE);
                    })

                    //prepare device for update
                    .Chain(async () =>
                    {
                        log.Info(String.Format("Sending {0}", OTA_PREPARE_FOR_DOWNLOAD));
                        // Created before the write so that a reply arriving quickly still finds a
                        // pending source.
                        _waitForAckTCS = new TaskCompletionSource<byte>();
                        var data = BufferUtility.GetBuffer(OTA_PREPARE_FOR_DOWNLOAD);
                        return await updateControlPointChar.WriteAsync(data);
                    })

                    //wait for acknowledge
                    .Chain(async () =>
                    {
                        log.Info("Waiting for ack.");
                        return await WaitForAck().ConfigureAwait(false);
                    })

                    //send command to  write binary
                    .Chain(async () =>
                    {
                        shouldAbortIfCancelled = true;
                        log.Info("Ack received.");
                        log.Info("Senging binary");

                        // The device is told the full image length before any chunk is sent; an
                        // int length is never negative, so it fits in a UInt32.
                        UInt32 notificationArg = Convert.ToUInt32(_binary.Length);
                        var commandPayload = GetCommandPayload(OTA_UPLOAD, notificationArg);
                        _waitForAckTCS = new TaskCompletionSource<byte>();
                        return await updateControlPointChar.WriteAsync(commandPayload.AsBuffer()).ConfigureAwait(false);
                    })

                    //wait for response
                    .Chain(async () =>
                    {
                        log.Info("Waiting for ack");
                        return await WaitForAck().ConfigureAwait(false);
                    })

                    //Send chunks
                    .ChainFor(0, i => i < _binary.Length, i => i + MAGIC_CHUNK_SIZE_NUMBER, async (i) =>
                    {

                        // Checked on each chunk so a long transfer can stop between writes; the
                        // Cancelled result leads to the abort path below.
                        if (token.IsCancellationRequested)
                        {
                            return new AccessResult(AccessStatus.Cancelled);
                        }

                        // For a 1000-byte image the chunks are [0,384), [384,768) and [768,1000),
                        // and the last one is 232 bytes.
                        int chunkSize = Math.Min(MAGIC_CHUNK_SIZE_NUMBER, _binary.Length - i);
                        byte[] chunk = new ArraySegment<byte>(_binary, i, chunkSize).ToArray();

                        // The CRC is updated in the same order the bytes are written, so it covers
                        // exactly what the device received.
                        applyUpdateContext.Crc32 = UpdateCrc(applyUpdateContext.Crc32, chunk, chunkSize);
                        log.Info(String.Format("Sending chunk [{0}, {1})", i, i + chunkSize));
                        return await dataChar.WriteAsync(chunk.AsBuffer()).ConfigureAwait(false);
                    })

                    //update CRC
                    .Chain(async () =>
                    {
                        applyUpdateContext.Crc32 = applyUpdateContext.Crc32 ^ 0xFFFFFFFF;

                        log.Info(String.Format("Sending {0}", OTA_VERIFY));
                        _waitForAckTCS = new TaskCompletionSource<byte>();

                        var commandPayload = GetCommandPayload(OTA_VERIFY, applyUpdateContext.Crc32);
                        return await updateControlPointChar.WriteAsync(commandPayload.AsBuffer()).ConfigureAwait(false);
                    })

                    //wait for ack
                    .Chain(async () =>
                    {
                        log.Info("Waiting for ack");
                        return await WaitForAck().ConfigureAwait(false);
                    })

                    ;
                var transferResult =await generalExecution.ExecuteAsync();
                if (transferResult.Status == AccessStatus.Cancelled)
                {
                    log.Info("Update operation was cancelled.");
                    // Abort is sent only once the device may hold a partial image; its result is
                    // logged but does not change the returned result.
                    if (shouldAbortIfCancelled)
                    {
                        log.Info("Sending ABORT to device.");
                        var bufferVal = BufferUtility.GetBuffer(OTA_ABORT);
                        var abortResult = await updateControlPointChar.WriteAsync(bufferVal);
                        if (abortResult.Status == AccessStatus.Success)
                        {
                            log.Info("Abort sent successfully.");
                        }
                        else
                        {
                            log.Info("Abort not sent successfully: " + abortResult.GetProblemPhrase());
                        }
                    }
                }
                else
                {
                    log.Info(String.Format("Result: {0} - {1}", transferResult.Status, transferResult.GetProblemPhrase()));

                }

                return transferResult;

            }
            catch (Exception e)
            {
                return AccessResult<object>.Failure( null, e);
            }
            finally
            {

                // Runs on success, failure, cancel and exception; the null check covers an
                // exception thrown before the subscription was made.
                if (UnsubscribeFromControlPointCharacteristicUpdated != null) await UnsubscribeFromControlPointCharacteristicUpdated.UnsubscribeAsync();
                Progress = 1;
            }

        }

        private static byte[] GetCommandPayload(byte command, UInt32 arg)
        {
            // Five bytes: the command, then a 4-byte argument in BitConverter's byte order
            // (little-endian on typical Windows hardware), e.g. command 2 with length 1000 gives
            // {2, 0xE8, 0x03, 0, 0}.
            byte[] result = new byte[] { command, 0, 0, 0, 0 };
            BitConverter.GetBytes(arg).CopyTo(result, 1);
            return result;
        }

        private static UInt32 UpdateCrc(UInt32 crc32, byte[] chunk, int count)
        {
            UInt32 crc = crc32;

            // A table-driven CRC that shifts right: each byte selects a table entry by its low 8
            // bits XORed with the running value, and the running value is shifted down 8 bits.
            for (uint i = 0; i < count; i++)
            {
                crc = (Crc32.CrcTable[(crc ^ chunk[i]) & 0xFF] ^ (crc >> 8));
            }
            return crc;
        }

        private void HandleUpdateControlPointCharacteristicUpdated(object sender, EventArgsWrapper<ICharacteristicData> e)
        {
            try
            {
                // Only the first byte of the notification counts as the ack value.
                var val = BufferUtility.ReadByte(e.Args.BufferVal);
                // If the source was already completed, SetResult throws, and the exception is
                // logged here rather than passed to the BLE event source.
                _waitForAckTCS?.SetResult(val);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private async Task<AccessResult> WaitForAck()
        {
            // Waits on whichever source the last command step created, for up to AckTimeout (10000
            // by default).
            var result = await this._waitForAckTCS.Task.WithTimeout(AckTimeout).ConfigureAwait(false);
            if (result.TimedOut)
            {
                return new AccessResult(AccessStatus.Timeout);
            }

            var ackVal = result.Result;
            // Any nonzero reply is a refusal: a failure carrying the value in its message.
            if (ackVal != WS_UPGRADE_EVT_RESPONSE_OK)
            {
                return new AccessResult(AccessStatus.Failure, String.Format("Ack was {0}", ackVal));
            }
            return new AccessResult(AccessStatus.Success);
        }

    }
}
