/*
 * Loads a resource embedded in an assembly and returns its contents as a UTF-8 buffer. Any
 * failure, including a missing resource, is reported as a failure result.
 */
using ValviTra.Event;
using System;
using System.Reflection;
using System.Text;
using Windows.Storage.Streams;

namespace ValviTra.Utility
{
    public class ResourceFileLoader : ILoader
    {
        private readonly Assembly _assembly;
        private readonly string _resourcePath;

        public ResourceFileLoader(Assembly assembly, string resourcePath)
        {
            _assembly = assembly;
            _resourcePath = resourcePath;
        }

        public AccessResult<IBuffer> Load()
        {
            try
            {
                // GetManifestResourceStream returns null for an unknown name; the Length access
                // that follows then throws, and the catch turns that into a failure result.
                using (var stream = _assembly.GetManifestResourceStream(_resourcePath))
                {
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, Convert.ToInt32(stream.Length));
                    // The bytes are decoded as UTF-8 here and encoded again by GetBuffer.
                    var value = Encoding.UTF8.GetString(bytes);
                    return AccessResult<IBuffer>.Success(BufferUtility.GetBuffer(value));
                }
            }
            catch (Exception e)
            {
                return AccessResult<IBuffer>.Failure(err: e);
            }
        }
    }
}
