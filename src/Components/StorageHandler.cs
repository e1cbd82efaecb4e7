using System.IO.IsolatedStorage;

namespace SuperTowerDefense.Components
{
    /// <summary> Settings kept between plays in the application's isolated storage. </summary>
    public static class StorageHandler
    {
        public const string FirstPlay = "FirstPlay";
        public const string InstanceIDName = "InstanceID";

        /// <summary> The stored value, or null when nothing is stored under the key. </summary>
        public static object Get(string key)
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            return settings.Contains(key) ? settings[key] : null;
        }

        public static void Set(string key, object value)
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            settings[key] = value;
            settings.Save();
        }
    }
}
