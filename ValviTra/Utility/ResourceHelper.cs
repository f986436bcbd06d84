using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace ValviTra.Utility
{
    public class ResourceHelper
    {
        /// <summary>
        /// Gets the stream for the given resource.
        /// </summary>
        /// <param name="resName">Name of the resource to retrieve the stream for.</param>
        /// <param name="assembly">The assembly.</param>
        /// <returns>The Stream for the resource</returns>
        public static UnmanagedMemoryStream GetResourceStream(string resName, Assembly assembly)
        {
            // Resources compiled into the assembly are held in the "<assembly name>.g.resources"
            // manifest resource.
            var resName_g = assembly.GetName().Name + ".g.resources";
            var resourceStream = assembly.GetManifestResourceStream(resName_g);
            // The reader closes the manifest stream when disposed; the entry returned is a stream of
            // its own over the loaded assembly's memory.
            using (var resourceReader = new ResourceReader(resourceStream))
            {
                // Keys in this resource are lower case, so the requested name is lowered before
                // comparing.
                var query = from item in resourceReader.OfType<DictionaryEntry>()
                            where (item.Key as string) == resName.ToLower()
                            select item;
                // First throws if no key matches, and the cast fails if the entry is not an unmanaged
                // memory stream.
                return (UnmanagedMemoryStream) query.First().Value;
            }
        }
    }
}
