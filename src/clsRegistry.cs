/*
 * Reads a single value from the registry key named by a base key and a subkey path, opening that
 * key afresh and read-only for each call.
 */
using System;
using Microsoft.Win32;

namespace SPCreateDB
{
    public class clsRegistry
    {
        private RegistryKey m_BaseRegistryKey = Registry.LocalMachine;
        private string m_strSubKey = "";

        public RegistryKey BaseRegistryKey
        {
            get { return m_BaseRegistryKey; }
            set { m_BaseRegistryKey = value; }
        }

        public string SubKey
        {
            get { return m_strSubKey; }
            set { m_strSubKey = value; }
        }

        /// <summary>
        /// Returns null when the key or the value is missing.
        /// </summary>
        public string Read(string strKeyName)
        {
            RegistryKey key = m_BaseRegistryKey.OpenSubKey(m_strSubKey);
            if (key == null)
            {
                return null;
            }
            // The key is disposed after each read, so no handle is kept between calls. Non-string
            // values come back through ToString, so a DWORD 5 reads as "5".
            using (key)
            {
                object value = key.GetValue(strKeyName);
                return value == null ? null : value.ToString();
            }
        }
    }
}
