/*
 * Reads a stream to its end as text; disposing the reader also closes the caller's stream.
 */
using System.IO;

namespace ValviTra.Utility
{
    public class StreamUtility
    {
        public static string getPayload(Stream vmConfigStream)
        {
            using (var reader = new StreamReader(vmConfigStream))
            {
                return(reader.ReadToEnd());
            }
        }
    }
}
