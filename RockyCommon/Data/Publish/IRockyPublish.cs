using ValviTra;
using ValviTra.Class;
using ValviTra.Event;
using System;
using System.Threading.Tasks;

namespace RockyCommon.Data.Publish
{

    /// <summary>
    /// Provides an asynchronous publishing service for use by Rocky.
    /// </summary>
    public interface IRockyPublish : ISetupAsync, ICleanupAsync, IResetAsync
    {

        /*
            * Properties
            */

        /// <summary>
        /// Gets or sets the file directory.
        /// </summary>
        string FileDirectory { get; set; }

        /// <summary>
        /// Gets or sets the filename.
        /// </summary>
        string FileName { get; set; }

        /// <summary>
        /// Gets or sets whether or not to append timestamps to logged files.
        /// </summary>
        bool AppendTimestampToFilename { get; set; }


        /*
            * Asynchronous Methods
            */

        /// <summary>
        /// Publishes a dataset.
        /// </summary>
        /// <param name="dataset">The dataset to publish.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> PublishAsync(object dataset);

        /*
            * Asynchronous Events
            */

        /// <summary>
        /// Occurs upon the publishing service encountering an error.
        /// </summary>
        event EventHandler<EventArgsWrapper<string>> OnError;

    }

}
