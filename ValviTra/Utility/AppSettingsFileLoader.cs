/*
 * Loads a settings file from the common application data path and returns its text as a UTF-8
 * buffer, turning any read failure into a failure result instead of throwing.
 */
using ValviTra.Event;
using System;
using System.IO;
using Windows.Storage.Streams;

namespace ValviTra.Utility
{
    public class AppSettingsFileLoader : ILoader
    {
        private readonly string _path;

        public AppSettingsFileLoader(string productName, string fileName, string companyName = "Garvanor")
        {
            _path = AppSettingsContext.GetPath(productName, fileName, companyName);
        }

        public AccessResult<IBuffer> Load()
        {
            try
            {
                // ReadAllText decodes by byte-order mark, or as UTF-8 when there is none, and
                // GetBuffer then re-encodes the text as UTF-8 bytes.
                var text = File.ReadAllText(_path);
                return AccessResult<IBuffer>.Success(BufferUtility.GetBuffer(text));
            }
            catch (Exception e)
            {
                return AccessResult<IBuffer>.Failure(err: e);
            }
        }
    }
}
