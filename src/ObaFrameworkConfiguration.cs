using Microsoft.Win32;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ObaFrameworkPRT
{
    /// <summary>
    /// Reads the registry under HKEY_LOCAL_MACHINE, and watches one key for changes to its values.
    /// </summary>
    public class ObaFrameworkConfiguration
    {
        public delegate void RegistryChangedEventHandler(object sender, object value);

        public event RegistryChangedEventHandler RegistryChanged;

        private string observedPath;
        private string lastValues;
        // Held here so that the watch lasts as long as the observer.
        private Timer observerTimer;

        /// <summary>
        /// Returns 0 and looks at the key's values about once a second, raising RegistryChanged
        /// whenever they differ from the last look; returns 2 (not found) when the key does not
        /// open, and then watches nothing.
        /// </summary>
        public uint StartRegistryObserver(string path)
        {
            this.lastValues = ReadValues(path);
            if (this.lastValues == null)
            {
                return 2;
            }
            this.observedPath = path;
            this.observerTimer = new Timer(this.LookForChange, null, 1000, 1000);
            return 0;
        }

        private void LookForChange(object state)
        {
            string values = ReadValues(this.observedPath);
            if (values != this.lastValues)
            {
                this.lastValues = values;
                RegistryChangedEventHandler handler = this.RegistryChanged;
                if (handler != null)
                {
                    handler(this, this.observedPath);
                }
            }
        }

        private static string ReadValues(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                if (key == null)
                {
                    return null;
                }
                return string.Join("\n", key.GetValueNames().Select(name => name + "=" + ValueText(key.GetValue(name))));
            }
        }

        private static string ValueText(object data)
        {
            if (data is Array)
            {
                return string.Join(",", ((Array)data).Cast<object>());
            }
            return data == null ? null : data.ToString();
        }

        private static object ReadValue(string key, string value)
        {
            using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(key))
            {
                return regkey == null ? null : regkey.GetValue(value);
            }
        }

        /// <summary>
        /// A DWORD, a QWORD or a string of digits; null for a missing value or any other data.
        /// </summary>
        private static long? ReadNumber(string key, string value)
        {
            object data = ReadValue(key, value);
            long number;
            if (data is int || data is long)
            {
                return Convert.ToInt64(data);
            }
            if (data is string && long.TryParse((string)data, NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            return null;
        }

        public static bool SubkeyExists(string key)
        {
            using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(key))
            {
                return regkey != null;
            }
        }

        public static bool ValueExists(string key, string value)
        {
            return ReadValue(key, value) != null;
        }

        public static bool ValueDoesNotExist(string key, string value)
        {
            return !ValueExists(key, value);
        }

        public static bool ValueIsTrue(string key, string value)
        {
            long? number = ReadNumber(key, value);
            return number.HasValue && number.Value != 0;
        }

        public static bool ValueIsFalse(string key, string value)
        {
            return ReadNumber(key, value) == 0;
        }

        public static bool ValueStringMatches(string key, string value, string comparison)
        {
            string text = ValueText(ReadValue(key, value));
            return text != null && string.Equals(text, comparison, StringComparison.Ordinal);
        }

        public static bool ValueStringNoMatch(string key, string value, string comparison)
        {
            string text = ValueText(ReadValue(key, value));
            return text != null && !string.Equals(text, comparison, StringComparison.Ordinal);
        }

        /// <summary>
        /// The value's text starts with comparison when head is true, and ends with it when false.
        /// </summary>
        public static bool ValueStringPartialComparison(string key, string value, string comparison, bool head)
        {
            string text = ValueText(ReadValue(key, value));
            if (text == null)
            {
                return false;
            }
            return head ? text.StartsWith(comparison, StringComparison.Ordinal) : text.EndsWith(comparison, StringComparison.Ordinal);
        }
    }
}
