/*
 * Reads and writes named values under the registry path given by BaseRegistryKey and SubKey, so
 * both must be set before Read or Write. Each call opens the subkey anew and closes it when done.
 * Any exception becomes null or false, with a message box only while ShowError is true.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Utility.ModifyRegistry
{
    // Reads and writes string values under BaseRegistryKey\SubKey
    public class ModifyRegistry
    {
        public bool ShowError { get; set; }
        public string SubKey { get; set; }
        public RegistryKey BaseRegistryKey { get; set; }

        // The value as a string; null when the key or the value is missing
        public string Read(string KeyName)
        {
            try
            {
                // OpenSubKey gives null for a missing subkey, so the null-conditional calls return
                // null without throwing; a null BaseRegistryKey throws inside the try and also
                // ends in null.
                using (RegistryKey sk = BaseRegistryKey.OpenSubKey(SubKey))
                {
                    return sk?.GetValue(KeyName)?.ToString();
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Reading registry " + KeyName);
                return null;
            }
        }

        public bool Write(string KeyName, object Value)
        {
            try
            {
                // CreateSubKey opens the subkey or creates the whole path, so a first Write
                // succeeds on an empty registry.
                using (RegistryKey sk = BaseRegistryKey.CreateSubKey(SubKey))
                {
                    sk.SetValue(KeyName, Value);
                }
                return true;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Writing registry " + KeyName);
                return false;
            }
        }

        private void ShowErrorMessage(Exception e, string Title)
        {
            if (ShowError)
                MessageBox.Show(e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
