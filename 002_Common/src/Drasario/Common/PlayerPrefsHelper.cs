/*
 * Wraps Unity PlayerPrefs, reading typed values through Try methods and writing values while
 * keeping an estimated byte total under the ED_STORAGE key. Each Set method first passes a size
 * change to UpdateStorageSize, which adds it to the stored counter and logs a warning or an error
 * as the total nears or passes the limit. The Set method then writes the value and saves at once.
 */
using UnityEngine;


namespace Drasario.Common
{
    public static class PlayerPrefsHelper
    {
        #region Private Fields

        private static readonly string STORAGE_KEY = "ED_STORAGE";

        /// <summary>
        /// The warning fires once the counter passes 512000 - 307200 = 204800, and the error fires
        /// once it passes 512000.
        /// </summary>
        private static readonly int MAX_STORAGE_BYTES = 512000;
        private static readonly int WARNING_STORAGE_BYTES = 307200;

        #endregion


        #region Public Methods

        public static bool TryGetString(string key, out string value)
        {
            if (PlayerPrefs.HasKey(key))
            {
                value = PlayerPrefs.GetString(key);
                // A stored string that is empty or whitespace counts as missing, yet value still
                // holds what was read.
                return !StringExtensions.IsNullOrWhiteSpace(value);
            }
            value = "";
            return false;
        }

        /// <summary>
        /// Through the ref parameter the caller's value stays untouched when the key is absent, so
        /// it can carry a default.
        /// </summary>
        public static bool TryGetFloat(string key, ref float value)
        {
            if (PlayerPrefs.HasKey(key))
            {
                value = PlayerPrefs.GetFloat(key);
                return true;
            }
            return false;
        }

        public static bool TryGetInt(string key, ref int value)
        {
            if (PlayerPrefs.HasKey(key))
            {
                value = PlayerPrefs.GetInt(key);
                return true;
            }
            return false;
        }

        public static bool TryGetBool(string key, ref bool value)
        {
            if (PlayerPrefs.HasKey(key))
            {
                // Any nonzero stored int reads as true, which matches SetBool writing 1 or 0.
                value = (PlayerPrefs.GetInt(key) == 0 ? false : true);
                return true;
            }
            return false;
        }

        public static void SetString(string key, string value)
        {
            // A new key adds both the key and value sizes. An existing key adds only the length
            // difference: replacing a 10-character value with a 4-character one passes -6.
            if (!HasKey(key))
            {
                UpdateStorageSize(ComputeStorageSize(key) + ComputeStorageSize(value));
            }
            else
            {
                UpdateStorageSize(ComputeStorageSize(value) - ComputeStorageSize(PlayerPrefs.GetString(key)));
            }

            PlayerPrefs.SetString(key, value);
            PlayerPrefs.Save();
        }

        public static void SetFloat(string key, float value)
        {
            // Only new keys are counted, since overwriting keeps the same fixed size.
            if (!HasKey(key))
            {
                UpdateStorageSize(ComputeStorageSize(key) + ComputeStorageSize(value));
            }

            PlayerPrefs.SetFloat(key, value);
            PlayerPrefs.Save();
        }

        public static void SetInt(string key, int value)
        {
            if (!HasKey(key))
            {
                UpdateStorageSize(ComputeStorageSize(key) + ComputeStorageSize(value));
            }

            PlayerPrefs.SetInt(key, value);
            PlayerPrefs.Save();
        }

        public static void SetBool(string key, bool value)
        {
            if (!HasKey(key))
            {
                UpdateStorageSize(ComputeStorageSize(key) + ComputeStorageSize(value));
            }

            PlayerPrefs.SetInt(key, value == false ? 0 : 1);
            PlayerPrefs.Save();
        }

        public static void DeleteKey(string key)
        {
            if (HasKey(key))
            {
                PlayerPrefs.DeleteKey(key);
            }
        }

        public static bool HasKey(string key)
        {
            return PlayerPrefs.HasKey(key);
        }

        public static void ResetAll()
        {
            PlayerPrefs.DeleteAll();
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Reads the counter, or 0 when it is absent, applies the delta and stores the result back.
        /// Messages are only logged for growth, so shrinking never logs.
        /// </summary>
        private static void UpdateStorageSize(int bytesCount)
        {
            int currentStorage = 0;
            TryGetInt(STORAGE_KEY, ref currentStorage);
            currentStorage += bytesCount;

            // Example: a counter of 200000 plus 5000 gives 205000, which leaves 307000 below the
            // limit. That is under 307200, so only the warning is logged.
            if (bytesCount > 0 && currentStorage > MAX_STORAGE_BYTES)
            {
                Logger.LogError("PlayerPrefsHelper", "You have reach the limit size of player prefs : " + currentStorage + " / " + MAX_STORAGE_BYTES + ". Your data may not be saved correctly.");
            }
            else if (bytesCount > 0 && MAX_STORAGE_BYTES - currentStorage < WARNING_STORAGE_BYTES)
            {
                Logger.LogWarning("PlayerPrefsHelper", "Be careful, you're approaching the size limit of player prefs : " + currentStorage + " / " + MAX_STORAGE_BYTES);
            }

            PlayerPrefs.SetInt(STORAGE_KEY, currentStorage);
        }

        /// <summary>
        /// The sizes are estimates: 4 for int and float, 1 for bool, and the character count for
        /// strings. Any other type logs an error and counts as 0.
        /// </summary>
        private static int ComputeStorageSize(object data)
        {
            System.Type type = data.GetType();
            if (type == typeof(int))
            {
                return sizeof(int);
            }
            else if (type == typeof(float))
            {
                return sizeof(float);
            }
            else if (type == typeof(bool))
            {
                return sizeof(bool);
            }
            else if (type == typeof(string))
            {
                return (data as string).Length;
            }

            Logger.LogError("PlayerPrefsHelper", "The type " + type + " is not handled by the PlayerPrefs.");
            return 0;
        }

        #endregion
    }
}
