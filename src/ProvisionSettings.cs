using System;
using System.Collections.Generic;
using System.Globalization;

namespace CortexManager
{
    /// <summary>
    /// Everything the provisioning script accepts, carried as one object so
    /// the window and the command line cannot disagree about what a field is
    /// called.
    ///
    /// Anything left at null stays off the command line. There is no
    /// username or password for the device itself here.
    /// </summary>
    public sealed class ProvisionSettings
    {
        public string DeviceName;            // null = leave unchanged
        public int? ServerPort;
        public int? LogInterval;             // seconds
        public string LogLocation;
        public bool? Logging;
        public bool? LogVFDs;
        public bool? LogPLCs;
        public bool? WiFi;
        public bool? Bluetooth;
        public bool? PeriodicScan;
        public int? ScanInterval;            // seconds

        /// <summary>Only passed on when an admin password is set.</summary>
        public string AdminUser;
        public string AdminPassword;
        public bool CreateUser;

        /// <summary>
        /// Admin fields are left out here: a settings object with only a password has no config but
        /// does have something to do.
        /// </summary>
        public bool HasConfig
        {
            get
            {
                return DeviceName != null || ServerPort != null || LogInterval != null ||
                       LogLocation != null || Logging != null || LogVFDs != null ||
                       LogPLCs != null || WiFi != null || Bluetooth != null ||
                       PeriodicScan != null || ScanInterval != null;
            }
        }

        /// <summary>
        /// An empty password counts as none, so AdminUser and CreateUser are dropped too.
        /// </summary>
        public bool HasAdmin { get { return !string.IsNullOrEmpty(AdminPassword); } }
        public bool HasAnything { get { return HasConfig || HasAdmin; } }

        /// <summary>
        /// The options for the provisioning script: one flag per field that
        /// is set, each followed by its value as a separate argument, joined
        /// with spaces. Free text goes through the given quote function.
        /// </summary>
        public string ToArguments(Func<string, string> quote)
        {
            var parts = new List<string>();

            // Only free-text fields go through quote; numbers use the invariant culture so a local
            // format cannot change them.
            if (DeviceName != null) { parts.Add("--device-name"); parts.Add(quote(DeviceName)); }
            if (ServerPort != null) { parts.Add("--server-port"); parts.Add(ServerPort.Value.ToString(CultureInfo.InvariantCulture)); }
            if (LogInterval != null) { parts.Add("--log-interval"); parts.Add(LogInterval.Value.ToString(CultureInfo.InvariantCulture)); }
            if (LogLocation != null) { parts.Add("--log-location"); parts.Add(quote(LogLocation)); }
            if (Logging != null) { parts.Add("--logging"); parts.Add(Logging.Value ? "true" : "false"); }
            if (LogVFDs != null) { parts.Add("--log-vfds"); parts.Add(LogVFDs.Value ? "true" : "false"); }
            if (LogPLCs != null) { parts.Add("--log-plcs"); parts.Add(LogPLCs.Value ? "true" : "false"); }
            if (WiFi != null) { parts.Add("--wifi"); parts.Add(WiFi.Value ? "true" : "false"); }
            if (Bluetooth != null) { parts.Add("--bluetooth"); parts.Add(Bluetooth.Value ? "true" : "false"); }
            if (PeriodicScan != null) { parts.Add("--periodic-scan"); parts.Add(PeriodicScan.Value ? "true" : "false"); }
            if (ScanInterval != null) { parts.Add("--scan-interval"); parts.Add(ScanInterval.Value.ToString(CultureInfo.InvariantCulture)); }

            // The admin flags come after the config flags, and --admin-password is always last.
            if (HasAdmin)
            {
                if (AdminUser != null) { parts.Add("--admin-user"); parts.Add(quote(AdminUser)); }
                if (CreateUser) parts.Add("--create-user");
                parts.Add("--admin-password");
                // The password itself is read from stdin, not the command line.
                parts.Add("-");
            }

            // Nothing set gives an empty string.
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>POSIX single quotes: nothing inside needs escaping.</summary>
        public static string QuoteShell(string value)
        {
            // Each embedded quote becomes close, escaped quote, reopen: it's becomes 'it'\''s'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>Escaped double quotes; quotes and backslashes inside are dropped.</summary>
        public static string QuoteWindows(string value)
        {
            // The text is changed, not escaped: a"b\c becomes \"abc\".
            return "\\\"" + value.Replace("\"", "").Replace("\\", "") + "\\\"";
        }
    }
}
