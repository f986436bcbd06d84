/*
 * Turns a Sequence into the XML read by the records system. It takes the OD and OS values of the
 * first result and wraps them in GarvanorXMLOutput with the model "TonoVera". It serializes that
 * under the root GarvanorData-XML, as tab-indented UTF-8 with no namespace declarations. The work
 * runs in a Task.Run body. Exceptions inside it are caught and come back as a Failure result. The
 * base is given a zero flush time, and CleanupFiles runs before each write.
 */
using ValviTra.Event;
using RockyCommon.Data.Measurement;
using RockyCommon.Data.Publish;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace SyveRio.Model.Data.Publish
{
    public class Publish_EMR : Publish_Abstract
    {
        public Publish_EMR(string dataFolder, string deviceModel, bool appendTimestamp) : base(dataFolder, deviceModel, appendTimestamp, new TimeSpan(0)) { }

        public override event EventHandler<EventArgsWrapper<string>> OnError;

        public override async Task<AccessResult> PublishAsync(object dataset)
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (dataset is Sequence)
                    {
                        // CreateDirectory does nothing when the folder already exists, so it can
                        // run on every publish.
                        Directory.CreateDirectory(FileDirectory);

                        CleanupFiles();

                        // On an empty Results list FirstOrDefault yields null and reading OdValue
                        // throws a NullReferenceException; the catch returns it as Failure without
                        // raising OnError.
                        string od = (dataset as Sequence).Results.FirstOrDefault().OdValue;
                        string os = (dataset as Sequence).Results.FirstOrDefault().OsValue;
                        // The model written is this literal, not the deviceModel passed to the
                        // constructor.
                        GarvanorXMLOutput output = new GarvanorXMLOutput("TonoVera", od, os);

                        string timeStamp = string.Empty;
                        if (AppendTimestampToFilename)
                        {
                            // Second resolution: "exam" becomes "exam_yyyyMMddHHmmss.xml", so two
                            // publishes within the same second target the same file.
                            timeStamp = DateTime.Now.ToString("_yyyyMMddHHmmss");
                        }

                        string ext = Path.GetExtension(FileName);
                        // ".xml" is added only when the name has no extension, so "export.txt"
                        // keeps its own, after the timestamp.
                        if (string.IsNullOrEmpty(ext))
                        {
                            ext = ".xml";
                        }
                        
                        // This StreamWriter constructor replaces an existing file of the same name
                        // rather than appending to it.
                        using (StreamWriter sw = new StreamWriter(Path.Combine(FileDirectory, Path.GetFileNameWithoutExtension(FileName) + timeStamp + ext)))
                        {
                            var xws = new XmlWriterSettings();
                            xws.Encoding = System.Text.Encoding.UTF8;
                            xws.Indent = true;
                            xws.IndentChars = "\t";

                            using (XmlWriter writer = XmlWriter.Create(sw, xws))
                            {
                                XmlRootAttribute xRoot = new XmlRootAttribute { ElementName = "GarvanorData-XML" };
                                var ns = new XmlSerializerNamespaces();
                                // Mapping the empty prefix to the empty namespace stops
                                // XmlSerializer from adding the xsi and xsd declarations to the
                                // root element.
                                ns.Add("", "");
                                XmlSerializer xs = new XmlSerializer(typeof(GarvanorXMLOutput), xRoot);
                                xs.Serialize(writer, output, ns);
                                sw.Flush();
                            }
                        }
                        return new AccessResult(AccessStatus.Success);
                    }
                    else
                    {
                        // Any other input type fails with a message and raises no OnError.
                        return new AccessResult(AccessStatus.Failure, "Invalid data type");
                    }
                }
                catch (Exception ex)
                {
                    // Only IO and access failures raise the user-visible error; every other
                    // exception is just logged and returned.
                    if (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        OnError?.Invoke(this, new EventArgsWrapper<string>("File write error"));
                    }
                    log.Error(ex);
                    return new AccessResult(AccessStatus.Failure, null, ex);
                }
            }).ConfigureAwait(false);
        }
    }
}
