/*
 * Writes any serializable dataset to an XML file in a configured directory on a thread-pool task,
 * and reports the outcome as an AccessResult instead of throwing. PublishAsync first creates the
 * directory, then runs CleanupFiles to delete older files there, builds the file name from
 * FileName plus an optional timestamp, and serializes the dataset by its runtime type. Any
 * failure, including one raised during cleanup, reaches the catch block, which logs it and returns
 * Failure; IO failures also raise OnError. SetupAsync, CleanupAsync and ResetAsync do no work and
 * complete at once.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using RockyCommon.Data.Measurement;
using ValviTra.Class;
using ValviTra.Event;

namespace RockyCommon.Data.Publish
{
    public abstract class Publish_Abstract : IRockyPublish, IPublishFileCleanup
    {
        /// <summary>
        /// Public and static, so subclasses log through this one logger, and their messages also
        /// carry the Publish_Abstract logger name.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger(typeof(Publish_Abstract));

        private string _fileDirectory;

        private string _fileName;

        private bool _appendTimestampToFilename;

        /// <summary>
        /// Zero or negative means CleanupFiles deletes every file in FileDirectory; a positive span
        /// deletes only files older than that span.
        /// </summary>
        private TimeSpan _fileCleanupTime;

        public virtual string FileDirectory { get { return _fileDirectory; } set { _fileDirectory = value; } }

        public virtual string FileName { get { return _fileName; } set { _fileName = value; } }

        public virtual bool AppendTimestampToFilename { get { return _appendTimestampToFilename; } set { _appendTimestampToFilename = value; } }

        public virtual TimeSpan FileCleanupTime { get { return _fileCleanupTime; } set { _fileCleanupTime = value; } }

        public Publish_Abstract(string outputDir, string filename, bool appendTimestamp, TimeSpan cleanupTime)
        {
            FileDirectory = outputDir;
            FileName = filename;
            AppendTimestampToFilename = appendTimestamp;
            FileCleanupTime = cleanupTime;
        }

        //Legacy constructor
        public Publish_Abstract(string outputDir, string filename)
        {
            // Zero cleanup time means every publish first empties the directory, so after a
            // publish only the newest file is left there.
            FileDirectory = outputDir;
            FileName = filename;
            AppendTimestampToFilename = false;
            FileCleanupTime = new TimeSpan(0);
        }

        public virtual async Task<AccessResult> PublishAsync(object dataset)
        {
            return await Task.Run(() => 
            {
                try
                {
                    Directory.CreateDirectory(FileDirectory);

                    CleanupFiles();

                    string timeStamp = string.Empty;

                    if (AppendTimestampToFilename)
                    {
                        // Gives suffixes of "_" plus 14 digits; with one-second resolution, two
                        // publishes in the same second get the same name and the later one
                        // overwrites the earlier.
                        timeStamp = DateTime.Now.ToString("_yyyyMMddHHmmss");
                    }

                    // The timestamp goes before FileName's own extension; ".xml" is used only when
                    // FileName has none.
                    string extension = Path.GetExtension(FileName);

                    if (string.IsNullOrEmpty(extension))
                    {
                        extension = ".xml";
                    }
                    
                    // Example: FileName "data" has no extension, so the file is "data" plus the
                    // timestamp plus ".xml"; FileName "log.txt" keeps ".txt". Without a timestamp
                    // every publish rewrites the same file, because StreamWriter truncates an
                    // existing one.
                    using (StreamWriter writer = new StreamWriter(Path.Combine(FileDirectory, Path.GetFileNameWithoutExtension(FileName) + timeStamp + extension)))
                    {
                        // Because the XmlWriter wraps a TextWriter, the StreamWriter's own
                        // encoding (UTF-8 by default) decides the bytes in the file.
                        using (var xmlWriter = XmlWriter.Create(writer,
                            new XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true, IndentChars = "\t" }))
                        {
                            // The serializer uses the runtime type, so a null dataset throws here
                            // and is reported as Failure.
                            XmlSerializer serializer = new XmlSerializer(dataset.GetType());
                            serializer.Serialize(xmlWriter, dataset);

                            writer.Flush();
                        }
                    }

                    return new AccessResult(AccessStatus.Success, null, null);
                }
                catch (Exception err)
                {
                    // Only IO errors raise OnError; every failure is logged and returned as Failure.
                    if(err is IOException)
                    {
                        // Subscribers get only a fixed text; the exception itself goes to the log
                        // and into the returned result.
                        OnError?.Invoke(this, new EventArgsWrapper<string>("File write error"));
                    }

                    log.Error(err);
                    return new AccessResult(AccessStatus.Failure, null, err);
                }
            }).ConfigureAwait(false);
        }

        public virtual event EventHandler<EventArgsWrapper<string>> OnError;

        /// <summary>
        /// Completes with Success at once and never looks at the token.
        /// </summary>
        public async Task<AccessResult> SetupAsync(CancellationToken cancellationToken)
        {
            return await Task.FromResult(new AccessResult(AccessStatus.Success, null, null)).ConfigureAwait(false);
        }

        /// <summary>
        /// Does no work; in particular it does not call CleanupFiles.
        /// </summary>
        public async Task CleanupAsync()
        {
            await Task.Run(() =>
            {
            }).ConfigureAwait(false);
        }

        public async Task ResetAsync()
        {
            await Task.Run(() =>
            {
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Public, so it can also run outside PublishAsync; it throws if FileDirectory does not
        /// exist, since nothing here creates it.
        /// </summary>
        public void CleanupFiles()
        {
            try
            {
                bool deleteByTimespan = FileCleanupTime.Ticks > 0;

                // Only files directly in the directory are listed, so subdirectories and their
                // contents stay; every such file counts, not just ones this class wrote.
                var files = Directory.GetFiles(FileDirectory);

                foreach (var x in files)
                {
                    var info = new FileInfo(x);

                    if (deleteByTimespan)
                    {
                        // Example: a FileCleanupTime of one hour deletes files last written more
                        // than an hour before now; the cutoff is recomputed from the current time
                        // for each file.
                        DateTime then = DateTime.Now - FileCleanupTime;

                        if (info.LastWriteTime < then)
                        {
                            log.Debug("Removed file: " + info.FullName);
                            // A failed delete ends the loop through the catch, so files after it
                            // stay until the next run.
                            info.Delete();
                        }
                    }
                    else
                    {
                        log.Debug("Removed file: " + info.FullName);
                        info.Delete();
                    }
                }
            }
            catch (Exception err)
            {
                // Rethrowing this way resets the stack trace. The exception reaches PublishAsync,
                // which reports the whole publish as Failure.
                throw err;
            }
        }
    }
}
