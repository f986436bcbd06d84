/*
 * Writes an encrypted full copy of any XML-serializable dataset. It serializes the object in
 * memory and encrypts the UTF-8 bytes with a public key read once from the embedded resource
 * "rsaPublic.xml". It then writes a small XML file holding the assembly version and the ciphertext
 * as hex. The base is told to append timestamps and given the flush time that CleanupFiles uses
 * before each write. Exceptions come back as a Failure result.
 */
using ValviTra.Encryption;
using ValviTra.Event;
using ValviTra.Utility;
using RockyCommon.Data.Measurement;
using RockyCommon.Data.Publish;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace SyveRio.Model.Data.Publish
{
    public class Publish_Garvanor : Publish_Abstract, IPublishEncrypt
    {
        public override event EventHandler<EventArgsWrapper<string>> OnError;

        private readonly string _rsaPublicFile;
        
        public Publish_Garvanor(string dataFolder, string fileName, TimeSpan flushTime) : base(dataFolder, fileName, true, flushTime)
        {
            Assembly executing = Assembly.GetExecutingAssembly();
            // The key text is read once here and reused for every encryption.
            using (Stream s = ResourceHelper.GetResourceStream("rsaPublic.xml", executing))
            using (StreamReader sr = new StreamReader(s))
                _rsaPublicFile = sr.ReadToEnd();
        }

        public async Task<byte[]> EncryptString(string data)
        {
            return await Encrypt(data).ConfigureAwait(false);
        }

        private async Task<byte[]> Encrypt(string data)
        {
            // A new encryptor is created from the key text on each call. ASCIIEncoding.UTF8 is the
            // inherited Encoding.UTF8, so non-ASCII characters are encoded, not replaced.
            return (await EncryptDefault.Create(_rsaPublicFile, 256, 128).EncryptAsync(ASCIIEncoding.UTF8.GetBytes(data)).ConfigureAwait(false)).Result;
        }

        public override async Task<AccessResult> PublishAsync(object dataset)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    Directory.CreateDirectory(FileDirectory);

                    CleanupFiles();

                    string timeStamp = string.Empty;
                    if (AppendTimestampToFilename)
                    {
                        timeStamp = DateTime.Now.ToString("_yyyyMMddHHmmss");
                    }

                    // The timestamp goes before any added ".xml" but after an existing extension:
                    // "TonoVera_Full" gives "TonoVera_Full_yyyyMMddHHmmss.xml", while "data.xml"
                    // gives "data.xml_yyyyMMddHHmmss".
                    string ext = "";
                    if (string.IsNullOrEmpty(Path.GetExtension(FileName)))
                    {
                        ext = ".xml";
                    }

                    string outputFileName = Path.Combine(FileDirectory, FileName + timeStamp + ext);

                    StringBuilder sb = new StringBuilder();
                    var xws = new XmlWriterSettings();
                    xws.Encoding = System.Text.Encoding.UTF8;
                    xws.Indent = true;
                    xws.IndentChars = "\t";

                    using (XmlWriter sbw = XmlWriter.Create(sb, xws))
                    {
                        // The serializer is built from the runtime type, so it is not tied to
                        // Sequence; a null dataset throws at GetType and is returned as Failure.
                        XmlSerializer xs = new XmlSerializer(dataset.GetType());
                        xs.Serialize(sbw, dataset);
                    }
                    byte[] encryptedData = await EncryptString(sb.ToString()).ConfigureAwait(false);

                    // Async = true is required for the *Async writer calls below, which otherwise
                    // throw InvalidOperationException. Creating the writer from a path replaces
                    // any existing file.
                    using (XmlWriter xmlWriter = XmlWriter.Create(outputFileName, new XmlWriterSettings { Async = true, Indent = true, IndentChars = "\t", NewLineOnAttributes = true }))
                    {
                        await xmlWriter.WriteStartDocumentAsync();
                        await xmlWriter.WriteStartElementAsync(null, "SyveRio", null);
                        await xmlWriter.WriteElementStringAsync(null, "Version", null, Assembly.GetExecutingAssembly().GetName().Version.ToString());
                        await xmlWriter.WriteStartElementAsync(null, "Data", null);
                        // BinHex writes each byte as two hex characters, so 256 ciphertext bytes
                        // become 512 characters inside Data.
                        await xmlWriter.WriteBinHexAsync(encryptedData, 0, encryptedData.Length);
                        await xmlWriter.WriteEndElementAsync();
                        await xmlWriter.WriteEndElementAsync();
                        await xmlWriter.WriteEndDocumentAsync();
                        await xmlWriter.FlushAsync();
                    }

                    return new AccessResult(AccessStatus.Success);
                }
                catch (Exception ex)
                {
                    // UnauthorizedAccessException is not an IOException, so here it is only
                    // logged, without the user-visible message.
                    if (ex is IOException)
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
