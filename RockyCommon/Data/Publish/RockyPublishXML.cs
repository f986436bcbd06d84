/*
 * Publishes only Sequence datasets, each to a new XML file named from the prefix, the dataset's
 * PatientId and the current tick count; any other dataset returns Failure with the message
 * "Invalid data type" and writes nothing.
 */
using RockyCommon.Data.Measurement;
using ValviTra.Event;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace RockyCommon.Data.Publish
{
    public class RockyPublishXML : Publish_Abstract
    {
        public string FilePrefix { get; }

        /// <summary>
        /// The base legacy constructor also stores the prefix as FileName and sets zero cleanup
        /// time, which matters only if CleanupFiles is called from elsewhere.
        /// </summary>
        public RockyPublishXML(string outputDir, string filePrefix) :
            base(outputDir, filePrefix)
        {
            FileDirectory = outputDir;
            FilePrefix = filePrefix;
        }

        /// <summary>
        /// This override skips creating the directory and removing old files, so a missing
        /// directory fails with an exception turned into a Failure result.
        /// </summary>
        public override async Task<AccessResult> PublishAsync(object dataset)
        {
            return await Task.Run(() => 
            {
                try
                {
                    if (dataset is Sequence)
                    {
                        string now = DateTime.Now.Ticks.ToString();

                        // Example: prefix "Run" and PatientId "P7" give "Run-P7-" plus the ticks
                        // plus ".xml"; the base class's timestamp option does not apply here.
                        using (StreamWriter writer = new StreamWriter(Path.Combine(FileDirectory, FilePrefix + "-" + (dataset as Sequence).PatientId + "-" + now + ".xml")))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(Sequence));
                            // Serializes straight into the file stream, bypassing the
                            // StreamWriter's text buffer.
                            serializer.Serialize(writer.BaseStream, dataset);

                            writer.Flush();
                        }

                        return new AccessResult(AccessStatus.Success, null, null);
                    }

                    return new AccessResult(AccessStatus.Failure, "Invalid data type", null);
                }
                catch (Exception err)
                {
                    log.Error(err);
                    return new AccessResult(AccessStatus.Failure, null, err);
                }
            }).ConfigureAwait(false);
        }
    }
}
