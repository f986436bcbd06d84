/*
 * Gathers the characteristics of every service in a service repo into one dictionary keyed by
 * handle. SetupAsync queues one step per service on a CancellableExecutionChain and returns the
 * chain's result. Each step asks its service for characteristics with useCached set to false and
 * adds them only when the call succeeds. CleanupAsync disposes them all and empties the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Interface.Service;
using ValviTra.Control;
using ValviTra.Event;

namespace ConnectCommon.BLE.Impl.Cross.Platform.Default.Characteristic
{
    public class CharacteristicRepoDefault : ICharacteristicRepo
    {
        #region Instance

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so handles must be unique across services, and
        /// CleanupAsync must run before SetupAsync runs again.
        /// </summary>
        readonly Dictionary<ushort, IBLECharacteristic> _characteristics;

        public CharacteristicRepoDefault()
        {
            _characteristics = new Dictionary<ushort, IBLECharacteristic>();
        }

        #endregion

        #region Public

        public IReadOnlyDictionary<ushort, IBLECharacteristic> Characteristics => _characteristics;

        public async Task CleanupAsync()
        {
            await Task.Run(() =>
            {
                // Each characteristic is disposed before the dictionary is emptied, leaving the
                // repo ready for another SetupAsync.
                foreach (var chr in _characteristics.Values)
                {
                    chr.Dispose();
                }
                _characteristics.Clear();
            });
        }

        public async Task<AccessResult> SetupAsync(IServiceRepo serviceRepo, CancellationToken cancellationToken)
        {
            var chain = new CancellableExecutionChain(cancellationToken);

            foreach (var svc in serviceRepo.Services)
            {
                chain.Chain(async () =>
                {
                    var charDetectedResult = await svc.GetCharacteristicsAsync(false).ConfigureAwait(false);

                    if (charDetectedResult.Status == AccessStatus.Success)
                    {
                        foreach (var chr in charDetectedResult.Result)
                        {
                            _characteristics.Add(chr.Handle, chr);
                        }
                    }
                    // The step's own result is returned whether or not it succeeded, so the chain
                    // sees failures.
                    return charDetectedResult;
                });
            }

            return await chain.ExecuteAsync().ConfigureAwait(false);
        }

        #endregion
    }
}
