using ValviTra.Event;
using System;

namespace RockyCommon.Configuration
{
    // Splitting these up into separate classes may result in less perf,
    // but it buys us convenient injection and unit testing abilities

    public class GarvanorSettingsLoader<T>
    {
        /// <summary>
        /// Reads a file through the loader and deserializes its text as JSON into T. A failed load
        /// is passed on as-is, and any exception, including malformed JSON, becomes a Failure
        /// instead of propagating.
        /// </summary>
        public static AccessResult<T> Load(ValviTra.Utility.ILoader fileLoader)
        {
            try
            {
                var accessResult = fileLoader.Load();
                if (accessResult.Status != AccessStatus.Success)
                {
                    return AccessResult<T>.Failure(accessResult);
                }

                var payload = ValviTra.Utility.BufferUtility.ReadString(accessResult.Result);
                var ret = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(payload);
                return AccessResult<T>.Success(ret);
            }
            catch (Exception ex)
            {
                return AccessResult<T>.Failure(err: ex);
            }
        }
    }
}
