/*
 * Reads and writes app settings as strings in Xamarin.Essentials SecureStorage, turning bools and
 * ints into text on write and parsing them back on read. Each getter awaits the stored string and
 * returns the caller's default when the key is missing or its text does not parse. The user
 * database and ID lookups reuse these getters with fixed keys.
 */
using System;
using Xamarin.Essentials;

namespace TelriLor
{
    public static class Settings
    {
        public static async System.Threading.Tasks.Task<bool> GetBool(string key, bool def = false)
        {
            string n = await SecureStorage.GetAsync(key);
            bool b = def;
            // TryParse resets b to false on failure, so def is returned separately; for example,
            // stored "abc" with def true yields true.
            if (bool.TryParse(n, out b))
            {
                return b;
            }
            return def;
        }

        public static async System.Threading.Tasks.Task<int> GetInt(string key, int def = 0)
        {
            string n = await SecureStorage.GetAsync(key);
            int b = def;
            if (int.TryParse(n, out b))
            {
                return b;
            }
            return def;
        }

        public static async System.Threading.Tasks.Task<string> Get(string key, string def = "")
        {
            string b = await SecureStorage.GetAsync(key);
            // A stored value that is only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(b))
            {
                return def;
            }
            return b;
        }

        public static async System.Threading.Tasks.Task Set(string key, bool value)
        {
            await SecureStorage.SetAsync(key, value.ToString());
        }

        public static async System.Threading.Tasks.Task Set(string key, int value)
        {
            await SecureStorage.SetAsync(key, value.ToString());
        }

        public static async System.Threading.Tasks.Task Set(string key, string value)
        {
            await SecureStorage.SetAsync(key, value);
        }
        public static async System.Threading.Tasks.Task Clear()
        {
            // RemoveAll runs synchronously, so the returned task is already complete.
            SecureStorage.RemoveAll();
        }
        public static async System.Threading.Tasks.Task Remove(string key)
        {
            SecureStorage.Remove(key);
        }

        public static async System.Threading.Tasks.Task<string> GetUserDatabase()
        {
            return await Settings.Get("Database", "");
        }
        public static async System.Threading.Tasks.Task<int> GetUserID()
        {
            // Gives 0 when no ID is stored or the stored text is not numeric.
            return await Settings.GetInt("UserID", 0);
        }
    }
}
