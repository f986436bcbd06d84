/*
 * Builds locations under the machine-wide common application data folder, nested as company then
 * product, with an optional file name appended. A default company folder name applies when none is
 * given.
 */
using System;
using System.IO;

namespace ValviTra.Utility
{
    public class AppSettingsContext
    {
        public static string GetPath(string productName, string fileName, string companyName = "Garvanor")
        {
            // For product P and file f this gives CommonApplicationData\company\P\f.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                companyName,
                                productName,
                                fileName);
        }

        public static string GetAppSettingsPath(string productName, string companyName = "Garvanor")
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                companyName,
                                productName);
        }
    }
}
