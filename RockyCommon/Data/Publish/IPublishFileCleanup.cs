using log4net;
using System;

namespace RockyCommon.Data.Publish
{
    /// <summary>
    /// Internal contract, not visible outside this assembly. FileCleanupTime is a TimeSpan that
    /// CleanupFiles acts on, alongside FileDirectory and FileName.
    /// </summary>
    internal interface IPublishFileCleanup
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
        /// Gets or sets the file cleanup time.
        /// </summary>
        TimeSpan FileCleanupTime { get; set; }

        /*
            * Cleanup Methods
            */
        void CleanupFiles();

    }

}
