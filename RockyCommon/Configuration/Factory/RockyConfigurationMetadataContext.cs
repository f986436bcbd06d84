/*
 * Computes, once per process, where the application's settings live on disk. The static
 * constructor sets both paths before any member is read.
 */
using log4net;
using System;
using System.IO;

namespace RockyCommon.Configuration.Factory
{
    public static class RockyConfigurationMetadataContext
    {
        private static ILog log = LogManager.GetLogger(typeof(RockyConfigurationMetadataContext));

        /// <summary>
        /// Settings live in the machine-wide application data folder under Garvanor\SyveRio,
        /// shared by all users, not in a per-user profile.
        /// </summary>
        static RockyConfigurationMetadataContext()
        {
            // For example, on a typical Windows install this resolves to the ProgramData folder
            // joined with Garvanor and SyveRio.
            MetadataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Garvanor", "SyveRio");

            UserSettingsFile = Path.Combine(MetadataFolder, "UserSettings.json");
        }

        private static string getPayload(Stream configStream)
        {
            string configPayload = string.Empty;
            using (StreamReader sr = new StreamReader(configStream))
            {
                configPayload = sr.ReadToEnd();
            }

            return configPayload;
        }

        /// <summary>
        /// Only code in this assembly can override the paths, since the setters are internal.
        /// </summary>
        public static string MetadataFolder { get; internal set; }

        public static string UserSettingsFile { get; internal set; }
    }
}
