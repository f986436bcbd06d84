/*
 * Changes or replaces the user settings file. Each write is followed by a reload through the
 * injected loader, and any exception is logged and returned as a Failure result rather than
 * thrown.
 */
using Newtonsoft.Json;
using ValviTra.Event;
using System;
using System.IO;
using System.Reflection;
using ValviTra.Utility;
using log4net;

namespace RockyCommon.Configuration.Factory
{
    public class RockyConfigurationWriter
    {
        private static ILog log = LogManager.GetLogger(typeof(RockyConfigurationWriter));

        /// <summary>
        /// Used to read the current settings and to reload them after each write; _userSettingsPath
        /// is the file that Rewrite writes to.
        /// </summary>
        private readonly ILoader _userSettingsLoader;
        private readonly string _userSettingsPath;

        public RockyConfigurationWriter(
            ILoader userSettingsLoader,
            string userSettingsPath)
        {
            _userSettingsLoader = userSettingsLoader;
            _userSettingsPath = userSettingsPath;
        }

        /// <summary>
        /// Loads the current settings, sets one property by name through reflection, and then
        /// writes the whole object back through Rewrite. A null or empty name and a null value are
        /// both rejected, so a property cannot be cleared to null this way.
        /// </summary>
        public AccessResult<SyveRioUserSettings> WriteSetting(string propertyName, object value)
        {
            try
            {
                if (string.IsNullOrEmpty(propertyName))
                {
                    throw new ArgumentNullException(nameof(propertyName));
                }

                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                // A failed load is returned as it is, and nothing gets written.
                var loadResult = GarvanorSettingsLoader<SyveRioUserSettings>.Load(_userSettingsLoader);
                if (loadResult.Status != AccessStatus.Success)
                {
                    return loadResult;
                }

                var userSettings = loadResult.Result;
                PropertyInfo property = userSettings.GetType().GetProperty(propertyName);
                if (property == null)
                {
                    throw new ArgumentException("Property not found");
                }

                // The types must match exactly: for example, a boxed int given for a long property
                // fails here, and so does a subclass instance given for a base-typed property.
                if (property.PropertyType != value.GetType())
                {
                    throw new Exception("Property type mismatch");
                }

                property.SetValue(userSettings, value);

                return Rewrite(userSettings);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return AccessResult<SyveRioUserSettings>.Failure(err: ex);
            }
        }

        /// <summary>
        /// Overwrites the file with the JSON of userSettings, creating it if needed. It then
        /// reloads through the loader and returns the reloaded object, not the one passed in.
        /// </summary>
        public AccessResult<SyveRioUserSettings> Rewrite(SyveRioUserSettings userSettings)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(_userSettingsPath))
                {
                    var payload = JsonConvert.SerializeObject(userSettings);
                    sw.Write(payload);
                }

                // If the reload fails, its failure is returned even though the file was already
                // written.
                var refreshResult = GarvanorSettingsLoader<SyveRioUserSettings>.Load(_userSettingsLoader);
                if (refreshResult.Status != AccessStatus.Success)
                {
                    return refreshResult;
                }

                userSettings = refreshResult.Result;

                return AccessResult<SyveRioUserSettings>.Success(userSettings);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return AccessResult<SyveRioUserSettings>.Failure(err: ex);
            }
        }
    }
}
