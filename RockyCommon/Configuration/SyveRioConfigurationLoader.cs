/*
 * Reads both settings files into one SyveRioContextConfiguration. Device settings are loaded first
 * and user settings second. The first failure is returned wrapped as a configuration failure, so
 * the user file is not even read when the device file fails. Any exception is logged and returned
 * as a Failure instead of propagating.
 */
using ConnectCommon.Capture;
using log4net;
using Newtonsoft.Json;
using ValviTra.Event;
using ValviTra.Utility;
using System;
using System.IO;

namespace RockyCommon.Configuration
{
    public class SyveRioConfigurationLoader
    {
        private static ILog log = LogManager.GetLogger(typeof(SyveRioConfigurationLoader));

        public AccessResult<SyveRioContextConfiguration> Load(
            ILoader deviceSettingsFileLoader,
            ILoader userSettingsFileLoader)
        {
            try
            {
                // Both loads deserialize JSON through the generic settings loader, which turns its
                // own exceptions into Failure results.
                var deviceSettings = GarvanorSettingsLoader<SyveRioDeviceSettings>.Load(deviceSettingsFileLoader);
                if (deviceSettings.Status != AccessStatus.Success)
                {
                    return AccessResult<SyveRioContextConfiguration>.Failure(deviceSettings);
                }

                var userSettings = GarvanorSettingsLoader<SyveRioUserSettings>.Load(userSettingsFileLoader);
                if (userSettings.Status != AccessStatus.Success)
                {
                    return AccessResult<SyveRioContextConfiguration>.Failure(userSettings);
                }

                // Success only when both loads succeeded; the configuration simply holds both
                // results.
                return AccessResult<SyveRioContextConfiguration>.Success(
                    new SyveRioContextConfiguration()
                    {
                        DeviceSettings = deviceSettings.Result,
                        UserSettings = userSettings.Result
                    });
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return AccessResult<SyveRioContextConfiguration>.Failure(err: ex);
            }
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
    }
}
