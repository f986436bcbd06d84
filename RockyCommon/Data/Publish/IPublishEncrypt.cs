using ValviTra.Event;
using ValviTra.Stateful.Interface;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;

namespace RockyCommon.Data.Publish
{
    /// <summary>
    /// Provides an asynchronous publishing encryption service.
    /// </summary>
    public interface IPublishEncrypt
    {

        /*
            * Asynchronous Methods
            */

        /// <summary>
        /// Encrypts a string for publishing.
        /// </summary>
        /// <param name="data">The data to encrypt.</param>
        /// <returns>Returns the task containing the information that the task represents during the asynchronous operation.</returns>
        Task<byte[]> EncryptString(string data);

    }

}
