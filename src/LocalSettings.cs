/*
 * Keeps settings in manager.ini under the user's roaming application data folder; Load and Save
 * catch every exception, so a missing or unreadable file gives empty settings and a failed write
 * is silently dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace CortexManager
{
    /// <summary>
    /// Where the window's own settings live, on this machine - never on the
    /// device.
    ///
    /// Plain key=value text, one pair per line; empty values are not written.
    /// </summary>
    public static class LocalSettings
    {
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cortex Manager"); }
        }

        private static string FilePath { get { return Path.Combine(Folder, "manager.ini"); } }

        public static Dictionary<string, string> Load()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(FilePath)) return values;
                foreach (var line in File.ReadAllLines(FilePath, System.Text.Encoding.UTF8))
                {
                    var i = line.IndexOf('=');
                    // Keys are trimmed and case-insensitive, and a later duplicate wins; lines
                    // with no key before the first '=' are skipped, so "a = b=c" gives key a and
                    // value b=c.
                    if (i > 0) values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            catch { }
            return values;
        }

        public static void Save(Dictionary<string, string> values)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var sb = new System.Text.StringBuilder();
                foreach (var pair in values)
                    if (!string.IsNullOrEmpty(pair.Value))
                        sb.Append(pair.Key).Append('=').Append(pair.Value).Append("\r\n");
                // The whole file is replaced, so keys missing from values, or holding empty
                // values, vanish from disk.
                File.WriteAllText(FilePath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
