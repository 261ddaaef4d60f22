using System.Collections.Generic;
using APICommon.Common;
using System.Reflection;
using System;

namespace Core
{
    /// <summary>
    /// Represents an application setting that has a fixed value on a particular environment. (that environment is presumably a production instance of your app)
    /// </summary>
    public class LockedAppSetting
    {
        /// <summary>
        /// Key is compared case sensitively against public field names of the settings object.
        /// </summary>
        public readonly string Key;
        public readonly string Type;
        public readonly object FixedValue;

        /// <param name="fixedValue">Note: a fixedValue=null overrides the loaded setting and makes it null!!!</param>
        public LockedAppSetting(string key, string type, object fixedValue)
        {
            Key = key;
            Type = type;
            FixedValue = fixedValue;
        }
    }

    public static class LockedAppSettingManager
    {
        /// <summary>
        /// The app settings that are fixed for the environment this manager is being loaded on
        /// </summary>
        private static List<LockedAppSetting> _lockedAppSettings = new List<LockedAppSetting>();

        /// <summary>
        /// must be called as soon as possible in the dll, before importing loading settings, because those settings need to be locked as early as possible
        /// </summary>
        public static void SetLockedSettings(List<LockedAppSetting> lockedAppSettings)
        {
            // Replaces the whole list rather than adding to it; settings parsed before this call
            // are not locked.
            _lockedAppSettings = lockedAppSettings;
        }

        public static DLL_Settings ParseAppSettings(DLL_Settings settings)
        {
            Type settingType = settings.GetType();
            FieldInfo[] fields = settingType.GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (FieldInfo field in fields)
            {
                if (field == null) continue;
                // Readonly fields are skipped, so they can never be locked.
                if (field.IsInitOnly) continue;

                // Every writable public field is rewritten; an unlocked field receives its own
                // value back, while a locked one takes FixedValue, including null.
                field.SetValue(settings, GetAppSetting(field.Name, field.GetValue(settings)));
            }

            return settings;
        }

        /// <param name="key">The key in the setting dictionary (case sensitive)</param>
        /// <param name="setting">the current actual value stored at that key</param>
        public static object GetAppSetting(string key, object setting)
        {
            // When several entries share a key, the first one in the list wins.
            foreach (LockedAppSetting lockedSetting in _lockedAppSettings)
            {
                if (lockedSetting.Key.Equals(key))
                {
                    return lockedSetting.FixedValue;
                }
            }
            return setting;
        }

    }
}
