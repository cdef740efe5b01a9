using Windows.Storage;

namespace Quavilor.Storage
{
    /// <summary>
    /// Values kept in the application's local settings. A value is read back with the type it was
    /// stored with; a missing key reads as null, and storing null removes the key.
    /// </summary>
    public static class LocalSettings
    {
        public static object GetLocalSettings(string key)
        {
            object value;
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        public static void SetLocalSettings(string key, object value)
        {
            if (value == null)
            {
                ApplicationData.Current.LocalSettings.Values.Remove(key);
            }
            else
            {
                ApplicationData.Current.LocalSettings.Values[key] = value;
            }
        }
    }
}
