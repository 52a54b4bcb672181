using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CortexManager
{
    /// <summary>
    /// A private known_hosts of its own, kept beside the local settings
    /// rather than in ~/.ssh/known_hosts, which holds keys for unrelated
    /// machines. One "host fingerprint" pair per line.
    /// </summary>
    public sealed class KnownHosts
    {
        private readonly string path;
        /// <summary>
        /// Host names match case-insensitively, so "Device" and "device" share one entry.
        /// </summary>
        private readonly Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The file exists but could not be read, so entries may lack hosts it lists.</summary>
        private readonly bool unreadable;

        public KnownHosts()
        {
            path = Path.Combine(LocalSettings.Folder, "known_hosts");
            try
            {
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var parts = line.Split(' ');
                        // Lines that do not split into exactly two parts, including blank ones,
                        // are ignored.
                        if (parts.Length == 2) entries[parts[0]] = parts[1];
                    }
            }
            catch { unreadable = true; }
        }

        /// <summary>
        /// Changed means the host is listed under a different fingerprint, or may be, while the
        /// file cannot be read; callers must keep this distinct from Unknown.
        /// </summary>
        public HostKeyVerdict Check(string host, string fingerprint)
        {
            string known;
            if (!entries.TryGetValue(host, out known)) return unreadable ? HostKeyVerdict.Changed : HostKeyVerdict.Unknown;
            return known == fingerprint ? HostKeyVerdict.Known : HostKeyVerdict.Changed;
        }

        public void Trust(string host, string fingerprint)
        {
            // The in-memory entry is replaced even when the file cannot be written, so trust then
            // lasts only for this run.
            entries[host] = fingerprint;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The whole file is rewritten from memory, so lines dropped at load are lost. A file
                // that could not be read is appended to instead; its last line for a host wins.
                if (unreadable) File.AppendAllLines(path, new[] { host + " " + fingerprint });
                else File.WriteAllLines(path, entries.Select(e => e.Key + " " + e.Value).ToArray());
            }
            catch { }
        }
    }
}
